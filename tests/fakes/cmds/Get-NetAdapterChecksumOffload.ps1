param([string]$Name)
. "$PSScriptRoot/FakeNetAdapter.ps1"
Get-FakeAdapterSettings $Name ChecksumOffload
