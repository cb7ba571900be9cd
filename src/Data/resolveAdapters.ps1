$type = [string]$Arguments.type
if ($type -notin 'adapterBuffer', 'adapterChecksum', 'adapterMtu') { throw "Unsupported type: $type" }
$keyword = [string]$Arguments.name
if ($type -eq 'adapterMtu') { $keyword = '*JumboPacket' }
$rows = @(foreach ($adapter in @(Get-NetAdapter -Physical)) {
    $property = Get-NetAdapterAdvancedProperty -Name $adapter.Name -ErrorAction SilentlyContinue | Where-Object { $_.RegistryKeyword -eq $keyword } | Select-Object -First 1
    if (-not $property) { continue }
    $numeric = $null -ne $property.NumericParameterMaxValue -and $null -ne $property.NumericParameterMinValue
    $value = [string]$Arguments.value
    if ($type -eq 'adapterBuffer' -and $numeric) {
        $value = [string][math]::Min([math]::Max([int64]$Arguments.value, [int64]$property.NumericParameterMinValue), [int64]$property.NumericParameterMaxValue)
    }
    $valid = $property.ValidRegistryValues -contains $value
    if (-not $valid -and $numeric -and $type -ne 'adapterChecksum') {
        $number = 0L
        $valid = [int64]::TryParse($value, [ref]$number) -and $number -ge [int64]$property.NumericParameterMinValue -and $number -le [int64]$property.NumericParameterMaxValue
    }
    if ($valid) { [ordered]@{ name = "$($adapter.Name)|$keyword"; value = $value } }
})
ConvertTo-Json -InputObject $rows -Compress
