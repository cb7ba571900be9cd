$ProgressPreference = 'SilentlyContinue'
$WarningPreference = 'SilentlyContinue'
$type = [string]$Arguments.type
$name = [string]$Arguments.name
$value = $Arguments.value
$fileSystem = 'HKLM:\SYSTEM\CurrentControlSet\Control\FileSystem'

function Invoke-Native([string]$File, [string[]]$Argv) {
    $ErrorActionPreference = 'Continue'
    $output = @(& $File @Argv 2>&1 | ForEach-Object { "$_" })
    if ($LASTEXITCODE -ne 0) {
        $text = ($output -join "`n").Trim()
        if (-not $text) { $text = "$File failed with exit code $LASTEXITCODE." }
        throw $text
    }
}

function Remove-RegistryValue([string]$Path, [string]$Value) {
    if ($null -ne (Get-ItemProperty -LiteralPath $Path -Name $Value -ErrorAction SilentlyContinue)) { Remove-ItemProperty -LiteralPath $Path -Name $Value }
}

switch ($type) {
    'netsh' {
        $context, $setting = $name -split '\|', 2
        if ($null -eq $value) { if ($setting -ne 'autotuninglevel') { $value = 'default' } }
        if ($null -ne $value) { Invoke-Native netsh.exe (@(-split $context) + @('set', 'global', "$setting=$value")) }
    }
    'bcd' {
        $entry, $element = $name -split '\|', 2
        if ($null -eq $value) { Invoke-Native bcdedit.exe @('/deletevalue', $entry, $element) }
        else { Invoke-Native bcdedit.exe @('/set', $entry, $element, [string]$value) }
    }
    'service' {
        if ($null -ne $value) {
            $service = Get-Service -Name $name -ErrorAction SilentlyContinue | Where-Object { $_.Name -eq $name } | Select-Object -First 1
            if (-not $service) { throw "Service not found: $name" }
            $start = switch ([string]$value.start) {
                'Automatic' { if ($value.startup) { 'delayed-auto' } else { 'auto' } }
                'Manual' { 'demand' }
                'Disabled' { 'disabled' }
                'Boot' { 'boot' }
                'System' { 'system' }
                default { throw "Unsupported start type: $($value.start)" }
            }
            Invoke-Native sc.exe @('config', $name, 'start=', $start)
            if ($value.state -and $service.Status -ne 'Running') { Start-Service -InputObject $service }
            elseif (-not $value.state -and $service.Status -ne 'Stopped') { Stop-Service -InputObject $service -Force }
        }
    }
    'fsutil' {
        $values = @{ disablelastaccess = 'NtfsDisableLastAccessUpdate'; disable8dot3 = 'NtfsDisable8dot3NameCreation'; memoryusage = 'NtfsMemoryUsage' }
        if (-not $values.ContainsKey($name)) { throw "Unsupported fsutil setting: $name" }
        if ($null -eq $value) { Remove-RegistryValue $fileSystem $values[$name] }
        else { Invoke-Native fsutil.exe @('behavior', 'set', $name, [string][int64]$value) }
    }
    'fsutilTrim' {
        if ($null -eq $value) { Remove-RegistryValue $fileSystem 'DisableDeleteNotification' }
        else { Invoke-Native fsutil.exe @('behavior', 'set', 'disabledeletenotify', [string][int64]$value) }
    }
    'hibernate' {
        if ($null -ne $value) { Invoke-Native powercfg.exe @('/hibernate', $(if ($value) { 'on' } else { 'off' })) }
    }
    'pagefile' {
        if ($null -ne $value) {
            $system = Get-CimInstance Win32_ComputerSystem
            if ($value.auto) {
                if (-not $system.AutomaticManagedPagefile) {
                    Get-CimInstance Win32_PageFileSetting | Remove-CimInstance
                    Set-CimInstance -InputObject $system -Property @{ AutomaticManagedPagefile = $true }
                }
            } else {
                if ($system.AutomaticManagedPagefile) { Set-CimInstance -InputObject $system -Property @{ AutomaticManagedPagefile = $false } }
                Get-CimInstance Win32_PageFileSetting | Remove-CimInstance
                foreach ($file in @($value.files)) {
                    New-CimInstance -ClassName Win32_PageFileSetting -Property @{ Name = [string]$file.name } | Out-Null
                    Get-CimInstance Win32_PageFileSetting | Where-Object { $_.Name -eq [string]$file.name } |
                        Set-CimInstance -Property @{ InitialSize = [uint32]$file.initial; MaximumSize = [uint32]$file.maximum }
                }
            }
        }
    }
    { $_ -in 'adapterBuffer', 'adapterMtu', 'adapterChecksum' } {
        $adapter, $keyword = $name -split '\|', 2
        $property = Get-NetAdapterAdvancedProperty -Name $adapter -ErrorAction SilentlyContinue | Where-Object { $_.RegistryKeyword -eq $keyword } | Select-Object -First 1
        if ($null -eq $value) { if ($property) { $property | Reset-NetAdapterAdvancedProperty } }
        else {
            if (-not $property) { throw "Adapter setting not found: $name" }
            $property | Set-NetAdapterAdvancedProperty -RegistryValue ([string]$value)
        }
    }
    default { throw "Unsupported type: $type" }
}
ConvertTo-Json -InputObject $true -Compress
