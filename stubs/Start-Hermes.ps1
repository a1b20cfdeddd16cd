# Stand-in for the install folder's Start-Hermes.ps1: reports a few steps to the launcher's status
# file and exits 0. The application that the real script starts is not part of this code.
[CmdletBinding(PositionalBinding = $false)]
param([string]$CoreRoot = $PSScriptRoot, [Parameter(ValueFromRemainingArguments)][string[]]$Rest)
$log = Join-Path $CoreRoot 'hermes-start.log'
$given = ($Rest | ForEach-Object { "«$_»" }) -join ' '
foreach ($step in @(@('check', 'Проверяю установку…'), @('start', "Запускаю Hermes с параметрами: $given"), @('ready', 'Hermes запущен.'))) {
    Add-Content -LiteralPath $log -Value $step[1]
    @{ stage = $step[0]; message = $step[1]; log = $log } | ConvertTo-Json | Set-Content -LiteralPath $env:HERMES_LAUNCHER_STATUS -Encoding utf8
    Start-Sleep -Seconds 2
}
exit 0
