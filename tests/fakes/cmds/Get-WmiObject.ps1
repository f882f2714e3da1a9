[pscustomobject]@{ Caption = $env:FAKE_OS_CAPTION }
