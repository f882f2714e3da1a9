param([string]$Name, [string]$ComponentID, [bool]$Enabled)
. "$PSScriptRoot/FakeNetAdapter.ps1"
Set-FakeAdapterSettings $Name Binding $ComponentID $Enabled
