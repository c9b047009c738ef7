# Stand-in für das Windows-Modul Storage und den Kartenleser, nur für Tests und den Start von Hand
# (über PSModulePath gefunden; unter Windows gilt das echte Modul). Jede Datei *.img im Ordner
# GALTEBEX_KARTEN ist eine Karte ('File Backed Virtual'), ihr Path ist die Datei. Trägt sie eine
# Partitionstabelle, erscheint nach Update-Disk ihre erste Partition mit dem Ordner <datei>.p1 daneben.

function Test-Tabelle([string]$Datei) {
    $f = [IO.File]::OpenRead($Datei)
    try { $b = New-Object byte[] 512; $n = $f.Read($b, 0, 512); $n -eq 512 -and $b[510] -eq 0x55 -and $b[511] -eq 0xAA }
    finally { $f.Dispose() }
}

function Get-Disk {
    [CmdletBinding()] param()
    if (-not $env:GALTEBEX_KARTEN) { return }
    $nr = 0
    foreach ($f in @(Get-ChildItem -LiteralPath $env:GALTEBEX_KARTEN -Filter '*.img' | Sort-Object Name)) {
        $nr++
        $stil = 'RAW'
        if (Test-Tabelle $f.FullName) { $stil = 'MBR' }
        [pscustomobject]@{
            Number = $nr; Path = $f.FullName; FriendlyName = $f.BaseName; Size = [uint64]$f.Length
            BusType = 'File Backed Virtual'; IsBoot = $false; IsSystem = $false; PartitionStyle = $stil; LogicalSectorSize = 512
        }
    }
}

function Clear-Disk {
    [CmdletBinding(SupportsShouldProcess = $true)]
    param([Parameter(ValueFromPipeline = $true)]$InputObject, [switch]$RemoveData, [switch]$RemoveOEM)
    process {
        if (-not $RemoveData) { throw 'Clear-Disk: Die Karte enthält Daten, dafür braucht es -RemoveData.' }
        Remove-Item -LiteralPath ($InputObject.Path + '.p1') -Recurse -Force -ErrorAction SilentlyContinue
        $f = [IO.File]::OpenWrite($InputObject.Path)
        try { $f.Write((New-Object byte[] 1048576), 0, [int][Math]::Min(1048576, $f.Length)) } finally { $f.Dispose() }
    }
}

function Update-Disk {
    [CmdletBinding()]
    param([Parameter(ValueFromPipeline = $true)]$InputObject)
    process { if (Test-Tabelle $InputObject.Path) { [void][IO.Directory]::CreateDirectory($InputObject.Path + '.p1') } }
}

function Get-Partition {
    [CmdletBinding()]
    param([Parameter(ValueFromPipeline = $true)]$Disk)
    process {
        $ordner = $Disk.Path + '.p1'
        if (Test-Path -LiteralPath $ordner) {
            [pscustomobject]@{ DiskNumber = $Disk.Number; PartitionNumber = 1; AccessPaths = @($ordner + [IO.Path]::DirectorySeparatorChar) }
        } else {
            Write-Error "Keine Partition auf $($Disk.Path)."
        }
    }
}

Export-ModuleMember -Function Get-Disk, Clear-Disk, Update-Disk, Get-Partition
