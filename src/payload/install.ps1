# 图片模型安装脚本：由安装器启动，检查安装包后把模型（回滚时为备份）复制到安装位置，原有安装先移到备份文件夹；
# -PrepareOnly 只检查，-Uninstall 只把安装移到备份。
param(
    [Parameter(Mandatory = $true)][string]$PackageDirectory,
    [string]$HumanOrigin,
    [switch]$PrepareOnly,
    [switch]$Uninstall,
    [string]$InstallRoot,
    [string]$RollbackBackup
)
$ErrorActionPreference = 'Stop'
if (-not $InstallRoot) { $InstallRoot = [IO.Path]::Combine([Environment]::GetFolderPath('LocalApplicationData'), 'Zenvodex', 'WorkBuddyImageModels', 'models') }
Write-Output "来源：$HumanOrigin"
Write-Output "安装位置：$InstallRoot"
$source = Join-Path $PackageDirectory 'models'
$models = @(Get-ChildItem -LiteralPath $source -File -Recurse -ErrorAction SilentlyContinue)
if ($models.Count -eq 0) { Write-Output "检查失败：安装包内没有模型文件（$source）。"; exit 1 }
Write-Output "检查通过：安装包内有 $($models.Count) 个模型文件。"
if ($PrepareOnly) { Write-Output "仅检查：安装会把 $($models.Count) 个模型文件复制到 $InstallRoot，没有做任何更改。"; exit 0 }
if ($Uninstall -and -not (Test-Path -LiteralPath $InstallRoot)) { Write-Output '没有已安装的模型，无需卸载。'; exit 2 }
$done = '安装完成'
if ($RollbackBackup) {
    if (-not (Test-Path -LiteralPath $RollbackBackup -PathType Container)) { Write-Output "检查失败：备份文件夹不存在（$RollbackBackup）。"; exit 1 }
    $source = $RollbackBackup; $done = '回滚完成'
}
$backup = $null
if (Test-Path -LiteralPath $InstallRoot) {
    $backup = $InstallRoot.TrimEnd('\', '/') + '.backup-' + (Get-Date -Format 'yyyyMMddHHmmssfff')
    Move-Item -LiteralPath $InstallRoot -Destination $backup
    Write-Output "原有安装已移到备份：$backup"
}
if ($Uninstall) { Write-Output '卸载完成，可用 --rollback 和上面的备份恢复。'; exit 0 }
try {
    New-Item -ItemType Directory -Path $InstallRoot -Force | Out-Null
    Copy-Item -Path (Join-Path $source '*') -Destination $InstallRoot -Recurse -Force
    Write-Output "$done：$source 中的文件已复制到 $InstallRoot"
    exit 0
} catch {
    Write-Output "复制失败：$($_.Exception.Message)"
    Remove-Item -LiteralPath $InstallRoot -Recurse -Force -ErrorAction SilentlyContinue
    if ($backup) { Move-Item -LiteralPath $backup -Destination $InstallRoot }
    Write-Output "恢复状态：已删除不完整的复制$(if ($backup) { '，原有安装已从备份移回' })。"
    exit 1
}
