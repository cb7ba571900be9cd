$name = [string]$Arguments.name
$found = $false
if ($name) { $found = $null -ne (Get-Service -Name $name -ErrorAction SilentlyContinue | Where-Object { $_.Name -eq $name }) }
ConvertTo-Json -InputObject $found -Compress
