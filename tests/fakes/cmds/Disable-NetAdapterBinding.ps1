param([string]$Name, [string]$ComponentID, [switch]$PassThru)
. "$PSScriptRoot/FakeNetAdapter.ps1"
Set-FakeAdapterSettings $Name Binding $ComponentID $false
