param([string]$Name, [string]$ComponentID, [switch]$PassThru)
. "$PSScriptRoot/FakeNetAdapter.ps1"
Set-FakeAdapterSettings $Name Binding $ComponentID $false
if ($PassThru) { & "$PSScriptRoot/Get-NetAdapterBinding.ps1" -Name $Name -ComponentID $ComponentID }
