Clear-DnsClientCache
ConvertTo-Json -InputObject 'DNS cache cleared.' -Compress
