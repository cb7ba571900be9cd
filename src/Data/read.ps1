$type = [string]$Arguments.type
$name = [string]$Arguments.name
$fileSystem = 'HKLM:\SYSTEM\CurrentControlSet\Control\FileSystem'

function Get-RegistryValue([string]$Path, [string]$Value) {
    $item = Get-ItemProperty -LiteralPath $Path -Name $Value -ErrorAction SilentlyContinue
    if ($item) { $item.$Value }
}

function Invoke-Bcd($Object, [string]$Method, $Parameters) {
    $result = Invoke-CimMethod -InputObject $Object -MethodName $Method -Arguments $Parameters
    if (-not $result.ReturnValue) { throw "Cannot read the boot configuration ($Method)." }
    $result
}

function Open-BcdObject([string]$Entry) {
    $known = @{ '{current}' = '{fa926493-6f1c-4193-a414-58f0b2456d1e}'; '{bootmgr}' = '{9dea862c-5cdd-4e70-acc1-f32b344d4795}' }
    $opened = Invoke-CimMethod -Namespace root\wmi -ClassName BcdStore -MethodName OpenStore -Arguments @{ File = '' }
    if (-not $opened.ReturnValue) { throw 'Cannot open the boot configuration store.' }
    $store = $opened.Store
    if ($Entry -eq '{default}') {
        $manager = (Invoke-Bcd $store OpenObject @{ Id = $known['{bootmgr}'] }).Object
        $Entry = (Invoke-Bcd $manager GetElement @{ Type = [uint32]0x23000003 }).Element.Id
    } elseif ($known.ContainsKey($Entry)) {
        $Entry = $known[$Entry]
    }
    (Invoke-Bcd $store OpenObject @{ Id = $Entry }).Object
}

$result = $null
switch ($type) {
    'netsh' {
        $context, $setting = $name -split '\|', 2
        if ($context -ne 'int tcp') { throw "Unsupported netsh setting: $name" }
        $value = switch ($setting) {
            'autotuninglevel' { (Get-NetTCPSetting -SettingName Internet).AutoTuningLevelLocal }
            'ecncapability' { (Get-NetTCPSetting -SettingName Internet).EcnCapability }
            'timestamps' { (Get-NetTCPSetting -SettingName Internet).Timestamps }
            'rss' { (Get-NetOffloadGlobalSetting).ReceiveSideScaling }
            'rsc' { (Get-NetOffloadGlobalSetting).ReceiveSegmentCoalescing }
            default { throw "Unsupported netsh setting: $name" }
        }
        if ($null -ne $value) { $result = ([string]$value).ToLowerInvariant() }
    }
    'bcd' {
        $entry, $element = $name -split '\|', 2
        $codes = @{ disabledynamictick = 0x260000A5; useplatformtick = 0x260000A4; useplatformclock = 0x260000A2; tscsyncpolicy = 0x250000A6; hypervisorlaunchtype = 0x250000F0; bootmenupolicy = 0x250000C2 }
        $words = @{ tscsyncpolicy = @('default', 'legacy', 'enhanced'); hypervisorlaunchtype = @('off', 'auto'); bootmenupolicy = @('legacy', 'standard') }
        if (-not $codes.ContainsKey($element)) { throw "Unsupported boot setting: $element" }
        $code = $codes[$element]
        $object = Open-BcdObject $entry
        $types = @((Invoke-Bcd $object EnumerateElementTypes @{}).Types)
        if ($types -contains $code) {
            $item = (Invoke-Bcd $object GetElement @{ Type = [uint32]$code }).Element
            if (($code -band 0x0F000000) -eq 0x06000000) {
                $result = if ($item.Boolean) { 'yes' } else { 'no' }
            } else {
                $number = [int64]$item.Integer
                $list = $words[$element]
                $result = if ($number -lt $list.Count) { $list[$number] } else { [string]$number }
            }
        }
    }
    'service' {
        $service = Get-Service -Name $name -ErrorAction SilentlyContinue | Where-Object { $_.Name -eq $name } | Select-Object -First 1
        if ($service) {
            $start = [string]$service.StartType
            $delayed = $start -eq 'Automatic' -and (Get-RegistryValue "HKLM:\SYSTEM\CurrentControlSet\Services\$name" 'DelayedAutostart') -eq 1
            $result = [ordered]@{ start = $start; startup = [bool]$delayed; state = $service.Status -eq 'Running' }
        }
    }
    'fsutil' {
        $values = @{ disablelastaccess = 'NtfsDisableLastAccessUpdate'; disable8dot3 = 'NtfsDisable8dot3NameCreation'; memoryusage = 'NtfsMemoryUsage' }
        if (-not $values.ContainsKey($name)) { throw "Unsupported fsutil setting: $name" }
        $value = Get-RegistryValue $fileSystem $values[$name]
        if ($null -ne $value) {
            if ($name -eq 'disablelastaccess') { $value = $value -band 3 }
            $result = [int]$value
        }
    }
    'fsutilTrim' {
        $value = Get-RegistryValue $fileSystem 'DisableDeleteNotification'
        if ($null -ne $value) { $result = [int]$value }
    }
    'hibernate' {
        $value = Get-RegistryValue 'HKLM:\SYSTEM\CurrentControlSet\Control\Power' 'HibernateEnabled'
        if ($null -ne $value) { $result = [int]$value -ne 0 }
    }
    'pagefile' {
        $system = Get-CimInstance Win32_ComputerSystem
        $files = @(Get-CimInstance Win32_PageFileSetting | Sort-Object Name | ForEach-Object {
            [ordered]@{ name = [string]$_.Name; initial = [int]$_.InitialSize; maximum = [int]$_.MaximumSize }
        })
        $result = [ordered]@{ auto = [bool]$system.AutomaticManagedPagefile; files = $files }
    }
    { $_ -in 'adapterBuffer', 'adapterMtu', 'adapterChecksum' } {
        $adapter, $keyword = $name -split '\|', 2
        $property = Get-NetAdapterAdvancedProperty -Name $adapter -ErrorAction SilentlyContinue | Where-Object { $_.RegistryKeyword -eq $keyword } | Select-Object -First 1
        if ($property -and $property.RegistryValue) { $result = [string](@($property.RegistryValue) -join ' ') }
    }
    default { throw "Unsupported type: $type" }
}
if ($null -ne $result) { ConvertTo-Json -InputObject $result -Compress -Depth 5 }
