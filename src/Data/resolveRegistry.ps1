$kind = [string]$Arguments.kind
switch ($kind) {
    'gpuMsi' {
        $paths = @(Get-PnpDevice -Class Display -PresentOnly -ErrorAction SilentlyContinue | ForEach-Object {
            "HKLM:\SYSTEM\CurrentControlSet\Enum\$($_.InstanceId)\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties"
        } | Where-Object { Test-Path -LiteralPath $_ })
    }
    'adapterPower' {
        $class = 'SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}'
        $guids = @(Get-NetAdapter -Physical | ForEach-Object { [string]$_.InterfaceGuid })
        $paths = @(Get-ChildItem -LiteralPath "HKLM:\$class" -ErrorAction SilentlyContinue | Where-Object {
            $_.PSChildName -match '^\d{4}$' -and $guids -contains [string]$_.GetValue('NetCfgInstanceId')
        } | ForEach-Object { "HKLM:\$class\$($_.PSChildName)" })
    }
    default { throw "Unsupported kind: $kind" }
}
ConvertTo-Json -InputObject $paths -Compress
