param([string]$Name, [string]$ComponentID)
. "$PSScriptRoot/FakeNetAdapter.ps1"
$a = Read-FakeAdapter
if ($a.Name -like $Name -and $a.Binding.ContainsKey($ComponentID)) { [pscustomobject]@{ Name = $a.Name; ComponentID = $ComponentID; Enabled = $a.Binding[$ComponentID] } }
