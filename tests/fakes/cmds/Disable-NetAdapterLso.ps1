param([string]$Name, [switch]$IPv4, [switch]$IPv6)
. "$PSScriptRoot/FakeNetAdapter.ps1"
Set-FakeAdapterSettings $Name Lso (@($PSBoundParameters.Keys) -ne 'Name' | ForEach-Object { $_ + 'Enabled' }) $false
