function Format-Date($Date) { if ($Date) { $Date.ToString('yyyy-MM-dd', [Globalization.CultureInfo]::InvariantCulture) } else { $null } }

$cpus = @(Get-CimInstance Win32_Processor)
$board = Get-CimInstance Win32_BaseBoard | Select-Object -First 1
$bios = Get-CimInstance Win32_BIOS | Select-Object -First 1
$os = Get-CimInstance Win32_OperatingSystem | Select-Object -First 1
$result = [ordered]@{
    cpu = [ordered]@{
        name = ([string]$cpus[0].Name).Trim()
        cores = [int]($cpus | Measure-Object -Property NumberOfCores -Sum).Sum
        threads = [int]($cpus | Measure-Object -Property NumberOfLogicalProcessors -Sum).Sum
        maxClockMhz = [int]$cpus[0].MaxClockSpeed
    }
    gpus = @(Get-CimInstance Win32_VideoController | ForEach-Object {
        [ordered]@{ name = [string]$_.Name; driverVersion = [string]$_.DriverVersion; driverDate = Format-Date $_.DriverDate }
    })
    memory = @(Get-CimInstance Win32_PhysicalMemory | ForEach-Object {
        $speed = $_.ConfiguredClockSpeed
        if (-not $speed) { $speed = $_.Speed }
        [ordered]@{ manufacturer = ([string]$_.Manufacturer).Trim(); partNumber = ([string]$_.PartNumber).Trim(); capacityGB = [math]::Round($_.Capacity / 1GB, 1); speedMhz = [int]$speed }
    })
    board = [ordered]@{ manufacturer = [string]$board.Manufacturer; product = [string]$board.Product }
    bios = [ordered]@{ manufacturer = [string]$bios.Manufacturer; version = [string]$bios.SMBIOSBIOSVersion; date = Format-Date $bios.ReleaseDate }
    windows = [ordered]@{ caption = [string]$os.Caption; version = [string]$os.Version; build = [string]$os.BuildNumber }
}
ConvertTo-Json -InputObject $result -Compress -Depth 5
