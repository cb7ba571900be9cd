$ProgressPreference = 'SilentlyContinue'
$warnings = $null
Checkpoint-Computer -Description 'MelmeMex' -RestorePointType MODIFY_SETTINGS -WarningAction SilentlyContinue -WarningVariable warnings
if ($warnings) { throw (@($warnings | ForEach-Object { $_.Message }) -join ' ') }
ConvertTo-Json -InputObject 'Restore point created.' -Compress
