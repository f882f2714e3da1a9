# Plays one network adapter of a Windows machine for the NetAdapter fakes beside this file (dot-sourced by
# them): its settings live in $env:FAKE_ADAPTER_STATE, all enabled until a command changes them.
function Read-FakeAdapter {
    if (Test-Path $env:FAKE_ADAPTER_STATE) { return Get-Content -Raw $env:FAKE_ADAPTER_STATE | ConvertFrom-Json -AsHashtable }
    $on = 'RxTxEnabled'
    @{ Name = 'Ethernet'; ChecksumOffload = @{ IpIPv4Enabled = $on; TcpIPv4Enabled = $on; TcpIPv6Enabled = $on; UdpIPv4Enabled = $on; UdpIPv6Enabled = $on }
       Lso = @{ IPv4Enabled = $true; IPv6Enabled = $true }; Rsc = @{ IPv4Enabled = $true; IPv6Enabled = $true }; Rss = @{ Enabled = $true }; Binding = @{ ms_tcpip6 = $true } }
}

# The adapter's settings of one kind, as its Get- command gives them, when its name matches
function Get-FakeAdapterSettings($name, $kind) {
    $a = Read-FakeAdapter
    if ($a.Name -like $name) { [pscustomobject](@{ Name = $a.Name } + $a[$kind]) }
}

# Sets the named settings of one kind to a value, when the adapter's name matches
function Set-FakeAdapterSettings($name, $kind, $keys, $value) {
    $a = Read-FakeAdapter
    if ($a.Name -like $name) {
        foreach ($k in $keys) { $a[$kind][$k] = $value }
        $a | ConvertTo-Json | Set-Content $env:FAKE_ADAPTER_STATE
    }
}
