param([string]$Name, [switch]$IpIPv4, [switch]$TcpIPv4, [switch]$TcpIPv6, [switch]$UdpIPv4, [switch]$UdpIPv6)
. "$PSScriptRoot/FakeNetAdapter.ps1"
Set-FakeAdapterSettings $Name ChecksumOffload (@($PSBoundParameters.Keys) -ne 'Name' | ForEach-Object { $_ + 'Enabled' }) 'Disabled'
