# Stand-in for the WScript.Shell COM object, which this machine lacks: New-Object -ComObject WScript.Shell
# gives an object whose CreateShortcut(path) returns a shortcut with TargetPath, WorkingDirectory and Save();
# Save() writes those two values as text to that path. Every other New-Object call goes on to the real cmdlet.
function New-Object {
    if ($args[0] -eq '-ComObject' -and $args[1] -eq 'WScript.Shell') {
        $shell = [pscustomobject]@{}
        $shell | Add-Member ScriptMethod CreateShortcut {
            param($pad)
            $snelkoppeling = [pscustomobject]@{ Pad = $pad; TargetPath = ''; WorkingDirectory = '' }
            $snelkoppeling | Add-Member ScriptMethod Save {
                [IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($this.Pad)) | Out-Null
                Set-Content -LiteralPath $this.Pad -Value "TargetPath=$($this.TargetPath)", "WorkingDirectory=$($this.WorkingDirectory)"
            }
            $snelkoppeling
        }
        return $shell
    }
    Microsoft.PowerShell.Utility\New-Object @args
}
