# Starter script that the portal sends to an agent for "runscript". The portal replaces the first
# marker line with the $global:Hydra_* variables and the second with one RunScript call per script.
#HYDRA:::INITIALIZEMASTERSCRIPT#

function RunScript
{
    param(
        [string]$Id,
        [string]$Parameters64,
        [bool]$IgnoreErrors,
        [string]$Script64,
        [string]$Name64
    )
    $name = [System.Text.Encoding]::UTF8.GetString([System.Convert]::FromBase64String($Name64))
    $parameters = [System.Text.Encoding]::UTF8.GetString([System.Convert]::FromBase64String($Parameters64))
    $code = [System.Text.Encoding]::UTF8.GetString([System.Convert]::FromBase64String($Script64))
    $global:Hydra_Script_Name = $name
    Write-Output "Running script $name ($Id)"
    try
    {
        $global:Hydra_Script_Block = [ScriptBlock]::Create($code)
        Invoke-Expression "& `$global:Hydra_Script_Block $parameters"
    }
    catch
    {
        Write-Output "Script $name failed: $_"
        if (-not $IgnoreErrors)
        {
            throw
        }
    }
}

#HYDRA:::SCRIPTS#
