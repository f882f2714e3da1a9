param([string]$Name)
. "$PSScriptRoot/FakeNetAdapter.ps1"
Set-FakeAdapterSettings $Name Rss Enabled $false
