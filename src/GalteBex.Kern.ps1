# GalteBex-Kern: Geräteliste, Downloads, Dashboard und die Aufträge (SD-Karte, Lyra über USB).
# Läuft in Windows PowerShell 5.1 (EXE) und PowerShell 7 (Tests): keine Syntax nur für 7.
# Jeder Fehler, den ein Mensch sehen kann, ist ein deutscher Satz.
$ErrorActionPreference = 'Stop'
$StandardServer = 'https://dashboard.galtebex.de'
$LyraOrdner = '/userdata/galtebex'
try { [Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12 } catch { }

# ---------- Einstellungen ----------

function Get-WFServer {
    $s = $env:GALTEBEX_SERVER
    if (-not $s) { $s = $StandardServer }
    $s.TrimEnd('/')
}

function Get-WFOrdner {
    param([string]$Unter)
    # wie Programm.Ordner
    $o = $env:GALTEBEX_ORDNER
    if (-not $o) { $o = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'GalteBex' }
    if ($Unter) { $o = Join-Path $o $Unter }
    [void][IO.Directory]::CreateDirectory($o)
    $o
}

# ---------- Stand und Protokoll ----------

function New-WFStand {
    # Die Oberfläche liest, während ein anderer Runspace schreibt.
    $s = [hashtable]::Synchronized(@{})
    $s.Schritt = ''; $s.Text = ''; $s.Prozent = -1
    $s.Protokoll = [Collections.ArrayList]::Synchronized((New-Object Collections.ArrayList))
    $s.Abbruch = $false; $s.Fertig = $false; $s.Fehler = $null; $s.Ergebnis = $null
    $s
}

function Write-WFLog {
    param($Stand, [string]$Text)
    if ($Stand) { [void]$Stand.Protokoll.Add((Get-Date -Format 'HH:mm:ss') + '  ' + $Text) }
    try {
        [IO.File]::AppendAllText((Join-Path (Get-WFOrdner) 'protokoll.txt'),
            (Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + '  ' + $Text + "`r`n", [Text.Encoding]::UTF8)
    } catch { }
}

function Test-WFAbbruch {
    param($Stand)
    if ($Stand.Abbruch) { throw 'Abgebrochen.' }
}

# ---------- Dashboard ----------

function Invoke-WFServer {
    param([string]$Methode, [string]$Pfad, $Daten, [string]$Token)
    $p = @{ Uri = (Get-WFServer) + '/' + $Pfad; Method = $Methode; UseBasicParsing = $true; TimeoutSec = 60; Headers = @{} }
    if ($Token) { $p.Headers.Authorization = 'Bearer ' + $Token }
    if ($Daten) {
        $p.Body = [Text.Encoding]::UTF8.GetBytes((ConvertTo-Json $Daten -Compress))
        $p.ContentType = 'application/json; charset=utf-8'
    }
    try { Invoke-RestMethod @p }
    catch {
        $code = 0
        try { $code = [int]$_.Exception.Response.StatusCode } catch { }
        if ($code -eq 401) { throw 'Dieses Werkzeug ist nicht mehr mit dem Dashboard verbunden, bitte oben rechts neu verbinden.' }
        if ($code) { throw "Das Dashboard hat die Anfrage abgelehnt (Fehler $code)." }
        throw 'Das Dashboard ist nicht erreichbar, bitte die Internetverbindung prüfen.'
    }
}

function Get-WFManifest {
    $datei = $env:GALTEBEX_MANIFEST
    if ($datei) {
        if (-not (Test-Path -LiteralPath $datei -PathType Leaf)) { throw ('Die Geräteliste „{0}“ gibt es nicht.' -f $datei) }
        try { $m = [IO.File]::ReadAllText($datei, [Text.Encoding]::UTF8) | ConvertFrom-Json }
        catch { throw ('Die Geräteliste „{0}“ ist kein gültiges JSON.' -f $datei) }
        return @{ Manifest = $m; Basis = [IO.Path]::GetDirectoryName([IO.Path]::GetFullPath($datei)) }
    }
    @{ Manifest = (Invoke-WFServer GET 'manifest.json'); Basis = (Get-WFServer) + '/' }
}

function Start-WFVerbinden {
    param([string]$Name)
    Invoke-WFServer POST 'api/werkzeug/verbinden' @{ name = $Name }
}

function Get-WFVerbindenStand {
    param([string]$GeraeteToken)
    Invoke-WFServer POST 'api/werkzeug/verbinden/stand' @{ geraete_token = $GeraeteToken }
}

function Test-WFVerbindung {
    param([string]$WerkzeugToken)
    Invoke-WFServer GET 'api/werkzeug/pruefen' -Token $WerkzeugToken
}

# ---------- Dateien und Zwischenspeicher ----------

function Get-WFHash {
    param([string]$Pfad)
    (Get-FileHash -LiteralPath $Pfad -Algorithm SHA256).Hash.ToLowerInvariant()
}

function Get-WFDatei {
    param($Stand, $Eintrag, [string]$Basis, [string]$Titel, [string]$Endung)
    $hash = ([string]$Eintrag.sha256).ToLowerInvariant()
    if ($hash -notmatch '^[0-9a-f]{64}$') { throw ('Der Geräteliste fehlt die Prüfsumme für „{0}“.' -f $Eintrag.datei) }
    $ziel = Join-Path (Get-WFOrdner 'zwischenspeicher') ($hash + $Endung)
    $Stand.Schritt = $Titel; $Stand.Text = ''; $Stand.Prozent = -1
    if (Test-Path -LiteralPath $ziel) {
        if ((Get-WFHash $ziel) -eq $hash) { Write-WFLog $Stand "$Titel aus dem Zwischenspeicher"; return $ziel }
        Remove-Item -LiteralPath $ziel -Force
    }
    $quelle = $Basis.TrimEnd('/', '\') + '/' + $Eintrag.datei
    Write-WFLog $Stand "$Titel wird geladen: $quelle"
    $teil = $ziel + '.teil'
    $ein = $null; $aus = $null; $antwort = $null; $geschafft = $false
    # die Prüfsumme entsteht beim Laden, ohne die Datei danach noch einmal zu lesen
    $sha = [Security.Cryptography.SHA256]::Create()
    try {
        if ($Basis -match '^https?://') {
            $antwort = [Net.WebRequest]::Create($quelle).GetResponse()
            $ein = $antwort.GetResponseStream()
        } else {
            $ein = [IO.File]::OpenRead($quelle)
        }
        $aus = [IO.File]::Create($teil)
        $gesamt = [double]$Eintrag.groesse
        $puffer = New-Object byte[] 1048576
        $geladen = 0
        while (($n = $ein.Read($puffer, 0, $puffer.Length)) -gt 0) {
            Test-WFAbbruch $Stand
            $aus.Write($puffer, 0, $n)
            [void]$sha.TransformBlock($puffer, 0, $n, $null, 0)
            $geladen += $n
            if ($gesamt -gt 0) {
                $Stand.Prozent = [Math]::Min(100, [Math]::Floor($geladen * 100 / $gesamt))
                $Stand.Text = '{0:0.0} von {1:0.0} MB' -f ($geladen / 1MB), ($gesamt / 1MB)
            }
        }
        [void]$sha.TransformFinalBlock($puffer, 0, 0)
        $summe = [BitConverter]::ToString($sha.Hash).Replace('-', '').ToLowerInvariant()
        $geschafft = $true
    }
    catch {
        if ($_.Exception.Message -eq 'Abgebrochen.') { throw }
        throw ('„{0}“ ließ sich nicht laden, bitte die Verbindung prüfen und neu starten.' -f $Eintrag.datei)
    }
    finally {
        if ($aus) { $aus.Dispose() }
        if ($ein) { $ein.Dispose() }
        if ($antwort) { $antwort.Dispose() }
        $sha.Dispose()
        if (-not $geschafft) { Remove-Item -LiteralPath $teil -Force -ErrorAction SilentlyContinue }
    }
    if ($summe -ne $hash) {
        Remove-Item -LiteralPath $teil -Force
        throw ('„{0}“ kam beschädigt an (Prüfsumme falsch), bitte neu starten.' -f $Eintrag.datei)
    }
    Move-Item -LiteralPath $teil -Destination $ziel -Force
    $ziel
}

function Clear-WFZwischenspeicher {
    param($Manifest)
    $eintraege = @($Manifest.werkzeug_exe, $Manifest.adb)
    foreach ($g in @($Manifest.geraete)) { $eintraege += $g.image, $g.werkszustand }
    $behalten = @{}
    foreach ($e in $eintraege) { if ($e -and $e.sha256) { $behalten[([string]$e.sha256).ToLowerInvariant()] = $true } }
    # Dateien heißen nach ihrer Prüfsumme (64 Zeichen) und einer Endung.
    foreach ($d in Get-ChildItem -LiteralPath (Get-WFOrdner 'zwischenspeicher') -Force) {
        if ($d.Name.Length -lt 64 -or -not $behalten.ContainsKey($d.Name.Substring(0, 64))) {
            Remove-Item -LiteralPath $d.FullName -Recurse -Force
        }
    }
}

# ---------- Karten ----------

function Test-WFMedium {
    param($Disk, [double]$MinGB, [double]$MaxGB, [bool]$AuchVirtuell)
    $bus = [string]$Disk.BusType
    (($bus -eq 'USB') -or ($bus -eq 'SD') -or ($bus -eq 'MMC') -or ($AuchVirtuell -and $bus -eq 'File Backed Virtual')) -and
        -not $Disk.IsBoot -and -not $Disk.IsSystem -and $Disk.Size -ge $MinGB * 1GB -and $Disk.Size -le $MaxGB * 1GB
}

function Get-WFMedien {
    param([double]$MinGB = 4, [double]$MaxGB = 128, [switch]$AuchVirtuell)
    foreach ($d in @(Get-Disk)) {
        if (Test-WFMedium $d $MinGB $MaxGB $AuchVirtuell.IsPresent) {
            # Die Nummer wechselt zwischen zwei Einsteckvorgängen, der Path nicht.
            [pscustomobject]@{ Kennung = [string]$d.Path; Anzeige = '{0} ({1:0.0} GB)' -f $d.FriendlyName, ($d.Size / 1GB) }
        }
    }
}

function Invoke-WFKarte {
    param($Stand, $Geraet, [string]$Basis, $Medium, [bool]$AuchVirtuell, [string]$Einrichtung)
    $endung = [IO.Path]::GetExtension([string]$Geraet.image.datei)
    $bild = Get-WFDatei -Stand $Stand -Eintrag $Geraet.image -Basis $Basis -Titel 'Image wird geladen' -Endung $endung
    Test-WFAbbruch $Stand
    $Stand.Schritt = 'Karte wird geprüft'; $Stand.Text = ''; $Stand.Prozent = -1
    $min = 4; $max = 128
    if ($null -ne $Geraet.min_gb) { $min = [double]$Geraet.min_gb }
    if ($null -ne $Geraet.max_gb) { $max = [double]$Geraet.max_gb }
    $disk = @(Get-Disk | Where-Object { $_.Path -eq $Medium.Kennung })[0]
    if (-not $disk -or -not (Test-WFMedium $disk $min $max $AuchVirtuell)) {
        throw 'Die gewählte Karte ist nicht mehr da oder darf nicht beschrieben werden, es wurde nichts geschrieben.'
    }
    $zuGross = 'Das Image passt nicht auf diese Karte, bitte eine größere nehmen.'
    if ($endung -ne '.gz' -and (Get-Item -LiteralPath $bild).Length -gt $disk.Size) { throw $zuGross }
    Write-WFLog $Stand "Karte: $($disk.FriendlyName) ($($disk.Path))"

    $Stand.Schritt = 'Karte wird gelöscht'
    if ([string]$disk.PartitionStyle -ne 'RAW') { $disk | Clear-Disk -RemoveData -RemoveOEM -Confirm:$false }

    $Stand.Schritt = 'Image wird geschrieben'
    $sektor = [int]$disk.LogicalSectorSize
    if ($sektor -le 0) { $sektor = 512 }
    $roh = [IO.File]::OpenRead($bild); $ein = $roh; $aus = $null
    try {
        # ein .gz wird beim Schreiben entpackt
        if ($endung -eq '.gz') { $ein = New-Object IO.Compression.GZipStream($roh, [IO.Compression.CompressionMode]::Decompress) }
        $aus = New-Object IO.FileStream($disk.Path, [IO.FileMode]::Open, [IO.FileAccess]::Write, [IO.FileShare]::ReadWrite)
        $puffer = New-Object byte[] 4194304
        $geschrieben = 0
        do {
            Test-WFAbbruch $Stand
            $n = 0
            while ($n -lt $puffer.Length -and ($r = $ein.Read($puffer, $n, $puffer.Length - $n)) -gt 0) { $n += $r }
            if ($n -gt 0) {
                # nur ganze Sektoren
                $ganz = [int]([Math]::Ceiling($n / $sektor) * $sektor)
                if ($ganz -gt $n) { [Array]::Clear($puffer, $n, $ganz - $n) }
                if ($geschrieben + $ganz -gt $disk.Size) { throw $zuGross }
                $aus.Write($puffer, 0, $ganz)
                $geschrieben += $ganz
                $Stand.Prozent = [Math]::Floor($roh.Position * 100 / [Math]::Max(1, $roh.Length))
                $Stand.Text = '{0:0} MB geschrieben' -f ($geschrieben / 1MB)
            }
        } while ($n -eq $puffer.Length)
        $aus.Flush()
    }
    finally {
        if ($aus) { $aus.Dispose() }
        $ein.Dispose(); $roh.Dispose()
    }
    Write-WFLog $Stand ('{0:0} MB auf die Karte geschrieben' -f ($geschrieben / 1MB))

    $Stand.Schritt = 'Einrichtung wird auf die Karte geschrieben'; $Stand.Text = ''; $Stand.Prozent = -1
    $disk | Update-Disk
    $pfad = $null
    for ($i = 0; -not $pfad -and $i -lt 60; $i++) {
        Test-WFAbbruch $Stand
        $teil = @(Get-Disk | Where-Object { $_.Path -eq $disk.Path } | Get-Partition -ErrorAction SilentlyContinue | Sort-Object PartitionNumber)[0]
        if ($teil) { $pfad = @($teil.AccessPaths | Where-Object { $_ })[0] }
        if (-not $pfad) { Start-Sleep -Seconds 1 }
    }
    if (-not $pfad) { throw 'Die Karte ist beschrieben, aber ihre erste Partition erscheint nicht; bitte die Karte neu einstecken und neu starten.' }
    [IO.File]::WriteAllText([IO.Path]::Combine($pfad, 'galtebex.json'), $Einrichtung, (New-Object Text.UTF8Encoding $false))
    Write-WFLog $Stand "galtebex.json geschrieben: $pfad"
}

# ---------- Lyra über USB ----------

function Get-WFAdb {
    param($Stand, $Manifest, [string]$Basis)
    if ($env:GALTEBEX_ADB) { return $env:GALTEBEX_ADB }
    if (-not $Manifest.adb) { throw 'Der Geräteliste fehlt adb für die Lyra.' }
    $zip = Get-WFDatei -Stand $Stand -Eintrag $Manifest.adb -Basis $Basis -Titel 'adb wird geladen' -Endung '.zip'
    # einmal entpackt, neben dem Zip
    $ordner = $zip.Substring(0, $zip.Length - 4) + '-adb'
    if (-not (Test-Path -LiteralPath $ordner)) {
        Add-Type -AssemblyName System.IO.Compression.FileSystem
        Remove-Item -LiteralPath ($ordner + '.teil') -Recurse -Force -ErrorAction SilentlyContinue
        [IO.Compression.ZipFile]::ExtractToDirectory($zip, $ordner + '.teil')
        Move-Item -LiteralPath ($ordner + '.teil') -Destination $ordner
    }
    $adb = @(Get-ChildItem -LiteralPath $ordner -Recurse -Filter 'adb.exe')[0]
    if (-not $adb) { throw 'Im adb-Paket der Geräteliste fehlt adb.exe.' }
    $adb.FullName
}

function Invoke-WFAdb {
    param([string]$Adb, [string[]]$Argumente, $Stand)
    # adb meldet auch auf stderr; das bricht nichts ab.
    $ErrorActionPreference = 'Continue'
    $zeilen = New-Object Collections.ArrayList
    & $Adb @Argumente 2>&1 | ForEach-Object {
        $z = ([string]$_).Trim()
        [void]$zeilen.Add($z)
        if ($Stand -and $z) {
            Write-WFLog $Stand $z
            if ($z -match '(\d{1,3})\s*%$') { $Stand.Prozent = [Math]::Min(100, [int]$Matches[1]) }
            Test-WFAbbruch $Stand
        }
    }
    @{ Code = $LASTEXITCODE; Zeilen = $zeilen }
}

function Invoke-WFLyra {
    param($Stand, $Geraet, $Manifest, [string]$Basis, [bool]$Werkszustand, [string]$Einrichtung)
    $adb = Get-WFAdb $Stand $Manifest $Basis
    $Stand.Schritt = 'Lyra wird gesucht'; $Stand.Text = 'Lyra mit dem USB-C-Kabel anstecken und eine Minute warten.'; $Stand.Prozent = -1
    $bis = (Get-Date).AddMinutes(3)
    while (-not ((Invoke-WFAdb $adb @('get-state')).Zeilen -contains 'device')) {
        Test-WFAbbruch $Stand
        if ((Get-Date) -gt $bis) { throw 'Keine Lyra gefunden: bitte die Lyra mit dem USB-C-Kabel an diesen PC anstecken, eine Minute warten und neu starten.' }
        Start-Sleep -Seconds 1
    }
    Write-WFLog $Stand 'Lyra gefunden'

    if ($Werkszustand) { $eintrag = $Geraet.werkszustand; $titel = 'Werks-Image wird geladen' }
    else { $eintrag = $Geraet.image; $titel = 'Image wird geladen' }
    $datei = Get-WFDatei -Stand $Stand -Eintrag $eintrag -Basis $Basis -Titel $titel -Endung ([IO.Path]::GetExtension([string]$eintrag.datei))
    $ziel = $LyraOrdner + '/' + [IO.Path]::GetFileName([string]$eintrag.datei)
    $Stand.Schritt = 'Image wird auf die Lyra kopiert'; $Stand.Text = ''; $Stand.Prozent = -1
    $kopien = @(, @($datei, $ziel))
    $json = $null
    if ($Einrichtung) {
        $json = Join-Path (Get-WFOrdner) 'galtebex.json'
        [IO.File]::WriteAllText($json, $Einrichtung, (New-Object Text.UTF8Encoding $false))
        $kopien += , @($json, ($LyraOrdner + '/galtebex.json'))
    }
    try {
        foreach ($k in $kopien) {
            Test-WFAbbruch $Stand
            if ((Invoke-WFAdb $adb @('push', $k[0], $k[1])).Code -ne 0) { throw 'Die Lyra hat die Datei nicht angenommen: bitte das Kabel prüfen und neu starten.' }
            Write-WFLog $Stand "Auf die Lyra kopiert: $($k[1])"
        }
    }
    finally { if ($json) { Remove-Item -LiteralPath $json -Force -ErrorAction SilentlyContinue } }

    Test-WFAbbruch $Stand
    if ($Werkszustand) { $Stand.Schritt = 'Werks-Image wird aufgespielt' } else { $Stand.Schritt = 'Lyra wird eingerichtet' }
    $befehl = ([string]$eintrag.befehl).Replace('{datei}', $ziel)
    if (-not $befehl) { throw 'Der Geräteliste fehlt der Befehl für die Lyra.' }
    $r = Invoke-WFAdb $adb @('shell', $befehl) $Stand
    if ($r.Code -ne 0) { throw "Auf der Lyra ist der Befehl fehlgeschlagen (Fehler $($r.Code)), Einzelheiten stehen im Protokoll." }
}

# ---------- Auftrag ----------

function Invoke-WFAuftrag {
    param($Stand, $Geraet, $Manifest, [string]$Basis, $Medium, [string]$Code, [switch]$AuchVirtuell, [switch]$Werkszustand,
          [string]$WlanName, [string]$WlanPasswort, [string]$WerkzeugToken)
    $name = [string]$Geraet.name
    if (-not $name) { $name = [string]$Geraet.kurz }
    $sd = $Geraet.art -eq 'sd' -or $Geraet.art -eq 'sd_wlan'
    try {
        Write-WFLog $Stand "Auftrag für $name ($($Geraet.id))"
        $einrichtung = $null
        if (-not $Werkszustand) {
            # Einrichtungsdaten: Beitrittscode, sonst ein Box-Schlüssel des Betriebs
            $daten = [ordered]@{ geraet = [string]$Geraet.id }
            if ($Code) { $daten.code = $Code }
            else {
                $Stand.Schritt = 'Schlüssel wird beim Dashboard geholt'
                $daten.schluessel = [string](Invoke-WFServer POST 'api/werkzeug/boxschluessel' @{ geraet = $daten.geraet } -Token $WerkzeugToken).schluessel
                Write-WFLog $Stand 'Box-Schlüssel vom Dashboard erhalten'
            }
            if ($Geraet.art -eq 'sd_wlan') { $daten.wlan_name = $WlanName; $daten.wlan_passwort = $WlanPasswort }
            $einrichtung = ConvertTo-Json $daten
        }
        if ($sd) {
            Invoke-WFKarte $Stand $Geraet $Basis $Medium $AuchVirtuell.IsPresent $einrichtung
            $Stand.Ergebnis = @{ Titel = 'Karte fertig'; Text = "Die Karte auswerfen und in $name stecken. Die Box richtet sich beim ersten Start selbst ein." }
        } else {
            Invoke-WFLyra $Stand $Geraet $Manifest $Basis $Werkszustand.IsPresent $einrichtung
            if ($Werkszustand) { $Stand.Ergebnis = @{ Titel = 'Lyra im Werkszustand'; Text = 'Auf der Lyra ist wieder das Werks-Image von Luckfox.' } }
            else { $Stand.Ergebnis = @{ Titel = 'Lyra eingerichtet'; Text = "$name ist eingerichtet und startet neu. Das Kabel kann ab." } }
        }
        $Stand.Prozent = 100
        Write-WFLog $Stand ('Fertig: ' + $Stand.Ergebnis.Titel)
    }
    catch {
        Write-WFLog $Stand ('Fehler: ' + $_.Exception.Message)
        throw
    }
}
