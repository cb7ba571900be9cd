function Get-NvidiaSmi([string]$Path) {
    $ErrorActionPreference = 'Continue'
    $lines = @(& $Path --query-gpu=name,driver_version,temperature.gpu,utilization.gpu,memory.used,memory.total,power.draw,clocks.gr,clocks.mem --format=csv,noheader,nounits 2>$null)
    if ($LASTEXITCODE -ne 0) { return $null }
    $gpus = @(foreach ($line in $lines) {
        if (-not "$line".Trim()) { continue }
        $f = @("$line".Split(',') | ForEach-Object { $_.Trim() })
        [ordered]@{ name = $f[0]; driverVersion = $f[1]; temperatureC = $f[2]; utilizationPercent = $f[3]; memoryUsedMB = $f[4]; memoryTotalMB = $f[5]; powerDrawW = $f[6]; clockGraphicsMhz = $f[7]; clockMemoryMhz = $f[8] }
    })
    [ordered]@{ gpus = $gpus }
}

$disks = @(Get-PhysicalDisk | ForEach-Object {
    [ordered]@{ model = [string]$_.FriendlyName; mediaType = [string]$_.MediaType; sizeGB = [int64][math]::Round($_.Size / 1GB); health = [string]$_.HealthStatus }
})
$adapters = @(Get-NetAdapter -Physical | ForEach-Object {
    [ordered]@{ name = [string]$_.Name; description = [string]$_.InterfaceDescription; status = [string]$_.Status; linkSpeed = [string]$_.LinkSpeed }
})
$smi = Get-Command nvidia-smi -CommandType Application -ErrorAction SilentlyContinue | Select-Object -First 1 -ExpandProperty Path
if (-not $smi) {
    $path = "$env:ProgramFiles\NVIDIA Corporation\NVSMI\nvidia-smi.exe"
    if (Test-Path -LiteralPath $path) { $smi = $path }
}
$nvidia = $null
if ($smi) { $nvidia = Get-NvidiaSmi $smi }
ConvertTo-Json -InputObject ([ordered]@{ disks = $disks; adapters = $adapters; nvidia = $nvidia }) -Compress -Depth 5
