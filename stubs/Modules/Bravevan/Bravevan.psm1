# STAND-IN for the Bravevan engine. The real engine drives vCenter/ESXi through govc, converts disks with
# qemu-img, uploads over SSH and builds VMs through the Proxmox VE API; none of that is rebuilt here.
# This stand-in plays those servers from "sites": <server>.json files plus a folder of small disk files
# each, in $env:BRAVEVAN_STANDIN or else the 'sites' folder beside the program. Every answer is computed
# from those files and the inputs; whatever a migration changes is written back under that folder.
# Optional: BRAVEVAN_STANDIN_DELAY_MS sleeps that many ms per copied chunk (to test a cancel).

$script:Source = $null   # @{ Kind='live'; Server; File; Dir }  or  @{ Kind='offline'; Path; Vms }
$script:Target = $null   # @{ Server; File; Dir }
$script:ChunkBytes = 65536

# ------------------------------------------------------------------ helpers ---

function Write-BvLog([string]$Level, [string]$Text) {
    Write-Information -MessageData $Text -Tags $Level
}

function Get-BvSitesDir {
    $d = $env:BRAVEVAN_STANDIN
    if ([string]::IsNullOrWhiteSpace($d)) { $d = Join-Path $PSScriptRoot (Join-Path '..' (Join-Path '..' 'sites')) }
    [IO.Path]::GetFullPath($d)
}

# A server name picks <name>.json in the sites folder; anything else is a host that does not resolve.
function Find-BvSite([string]$Server) {
    $name = "$Server".Trim()
    if ($name -match '^[A-Za-z0-9][A-Za-z0-9._-]*$') {
        $dir = Get-BvSitesDir
        if (Test-Path -LiteralPath $dir) {
            $f = Get-ChildItem -LiteralPath $dir -File -Filter '*.json' | Where-Object { $_.BaseName -ieq $name } | Select-Object -First 1
            if ($f) {
                return @{ Server = $name; File = $f.FullName; Dir = (Join-Path $dir $f.BaseName) }
            }
        }
    }
    throw "dial tcp: lookup ${name}: no such host"
}

function Read-BvSite([string]$File) { Get-Content -LiteralPath $File -Raw | ConvertFrom-Json }

function Save-BvSite([string]$File, $Site) {
    $tmp = "$File.tmp"
    [IO.File]::WriteAllText($tmp, ($Site | ConvertTo-Json -Depth 20))
    Move-Item -LiteralPath $tmp -Destination $File -Force
}

# 'a/b/c' (as stored in the site JSON) -> a path under $Root with this system's separators.
function Join-BvRel([string]$Root, [string]$Rel) {
    $p = $Root
    foreach ($part in ($Rel -split '[\\/]')) { if ($part -and $part -ne '.' -and $part -ne '..') { $p = Join-Path $p $part } }
    $p
}

function Set-BvProp($Obj, [string]$Name, $Value) { $Obj | Add-Member -NotePropertyName $Name -NotePropertyValue $Value -Force }

function Get-BvAttr($Node, [string]$LocalName) {
    if ($null -eq $Node -or $null -eq $Node.Attributes) { return $null }
    foreach ($a in $Node.Attributes) { if ($a.LocalName -eq $LocalName) { return $a.Value } }
    $null
}

function Get-BvChild($Node, [string]$LocalName) { $Node.SelectSingleNode("*[local-name()='$LocalName']") }

function Test-BvWindows([string]$Os) { $Os -match '(?i)windows|^win' }

# Copies $Length bytes from $From (at $Offset) to $To in chunks; $OnChunk gets (done, total) after each.
# A pipeline stop (PowerShell.Stop) lands between chunks; the finally closes both files.
function Copy-BvBytes([string]$From, [long]$Offset, [long]$Length, [string]$To, [scriptblock]$OnChunk) {
    $cpDelay = 0; [void][int]::TryParse("$env:BRAVEVAN_STANDIN_DELAY_MS", [ref]$cpDelay)
    $cpDir = Split-Path -Parent $To
    if (-not (Test-Path -LiteralPath $cpDir)) { New-Item -ItemType Directory -Path $cpDir -Force | Out-Null }
    $cpBuf = New-Object byte[] $script:ChunkBytes
    $cpIn = [IO.File]::OpenRead($From); $cpOut = $null
    try {
        $cpOut = [IO.File]::Create($To)
        $cpIn.Position = $Offset
        $cpDone = [long]0
        while ($cpDone -lt $Length) {
            $cpWant = [int][math]::Min([long]$cpBuf.Length, $Length - $cpDone)
            $cpGot = $cpIn.Read($cpBuf, 0, $cpWant)
            if ($cpGot -le 0) { throw "unexpected end of $From" }
            $cpOut.Write($cpBuf, 0, $cpGot); $cpOut.Flush()
            $cpDone += $cpGot
            if ($cpDelay -gt 0) { Start-Sleep -Milliseconds $cpDelay }
            if ($OnChunk) { & $OnChunk $cpDone $Length }
        }
    } finally {
        $cpIn.Dispose(); if ($cpOut) { $cpOut.Dispose() }
    }
}

function Get-BvFolderBytes([string]$Dir) {
    if (-not (Test-Path -LiteralPath $Dir)) { return [long]0 }
    $s = (Get-ChildItem -LiteralPath $Dir -File -Recurse -Force | Measure-Object -Property Length -Sum).Sum
    if ($s) { [long]$s } else { [long]0 }
}

# ----------------------------------------------------------- source models ---
# One model for every source VM: Name, Os, Cpu, MemoryMB, Firmware, Networks, Snapshots,
# Disks (@{ Label; Path; Offset; Length; Name }), Live.

function New-BvDisk([string]$Label, [string]$Path, [long]$Offset = 0, [long]$Length = -1, [string]$Name = '') {
    if ($Length -lt 0) { $Length = if (Test-Path -LiteralPath $Path -PathType Leaf) { (Get-Item -LiteralPath $Path).Length } else { -1 } }
    if (-not $Name) { $Name = Split-Path -Leaf $Path }
    [pscustomobject]@{ Label = $Label; Path = $Path; Offset = $Offset; Length = $Length; Name = $Name }
}

function Get-BvLiveVms($Src) {
    $site = Read-BvSite $Src.File
    foreach ($v in @($site.vms)) {
        if ($null -eq $v) { continue }
        $disks = foreach ($d in @($v.disks)) {
            if ("$d" -match '^\[(.+?)\]\s*(.+)$') { New-BvDisk "$d" (Join-BvRel (Join-Path $Src.Dir $Matches[1]) $Matches[2]) }
        }
        [pscustomobject]@{
            Name = "$($v.name)"; Os = "$($v.os)"; GuestId = "$($v.guestId)"; Cpu = [int]$v.cpu; MemoryMB = [int]$v.memoryMB
            Firmware = "$($v.firmware)"; Networks = @($v.networks | Where-Object { $_ }); Snapshots = @($v.snapshots | Where-Object { $_ }).Count
            Disks = @($disks); Live = $true
        }
    }
}

function Get-BvSourceVms {
    if ($null -eq $script:Source) { return }
    if ($script:Source.Kind -eq 'live') { Get-BvLiveVms $script:Source } else { $script:Source.Vms }
}

function Get-BvAssessment($Vm) {
    $os = "$($Vm.Os) $($Vm.GuestId)"
    if (@($Vm.Disks).Count -eq 0) { return 'manual', 'no disk to copy - nothing to migrate; rebuild it by hand on the target' }
    if ($Vm.Snapshots -gt 0) { return 'user', "has $($Vm.Snapshots) snapshot(s) - consolidate snapshots first" }
    if (Test-BvWindows $os) { return 'prep', 'Windows guest - needs its storage driver before first boot (STOP 0x7B)' }
    return 'ready', ''
}

function ConvertTo-BvRow($Vm) {
    $st, $why = Get-BvAssessment $Vm
    $bytes = [long]0; foreach ($d in @($Vm.Disks)) { if ($d.Length -gt 0) { $bytes += $d.Length } }
    [pscustomobject]@{
        Name = $Vm.Name; Os = $(if ($Vm.Os) { $Vm.Os } else { 'unknown' }); Cpu = [int]$Vm.Cpu
        MemGB = [double][math]::Round($Vm.MemoryMB / 1024, 3); DiskGb = [double][math]::Round($bytes / 1GB, 6)
        DiskFiles = [string[]]@($Vm.Disks | ForEach-Object { $_.Label }); Networks = [string[]]@($Vm.Networks)
        Status = $st; Reason = $why; NeedsFix = ($st -ne 'ready')
    }
}

# .vmx: key = "value" lines.
function Read-BvVmx([string]$File, $Seen) {
    $kv = @{}
    foreach ($line in Get-Content -LiteralPath $File) {
        if ($line -match '^\s*([^#=\s][^=]*?)\s*=\s*"?(.*?)"?\s*$') { $kv[$Matches[1].ToLowerInvariant()] = $Matches[2] }
    }
    $dir = Split-Path -Parent $File
    $disks = @(); $nets = @(); $deltas = 0
    foreach ($k in ($kv.Keys | Sort-Object)) {
        $dev = if ($k -match '^((?:scsi|sata|ide|nvme)\d+:\d+)\.filename$') { $Matches[1] } else { $null }
        if ($dev -and $kv[$k] -match '\.vmdk$' -and $kv["$dev.present"] -ne 'FALSE') {
            $p = if ([IO.Path]::IsPathRooted($kv[$k])) { $kv[$k] } else { Join-Path $dir $kv[$k] }
            if ($kv[$k] -match '-\d{6}\.vmdk$') { $deltas++ }
            if (Test-Path -LiteralPath $p -PathType Leaf) { $p = (Get-Item -LiteralPath $p).FullName; [void]$Seen.Add($p); $disks += New-BvDisk $p $p }
            else { Write-BvLog WARN "$(Split-Path -Leaf $File): disk $($kv[$k]) not found - left out" }
        }
        if ($k -match '^(ethernet\d+)\.networkname$' -and $kv["$($Matches[1]).present"] -ne 'FALSE' -and $nets -notcontains $kv[$k]) { $nets += $kv[$k] }
    }
    $name = if ($kv['displayname']) { $kv['displayname'] } else { [IO.Path]::GetFileNameWithoutExtension($File) }
    [pscustomobject]@{ Name = $name; Os = "$($kv['guestos'])"; GuestId = "$($kv['guestos'])"; Cpu = $(if ($kv['numvcpus']) { [int]$kv['numvcpus'] } else { 1 })
        MemoryMB = [int]$kv['memsize']; Firmware = $(if ($kv['firmware']) { $kv['firmware'] } else { 'bios' }); Networks = $nets
        Snapshots = $deltas; Disks = $disks; Live = $false }
}

# OVF descriptor text; $Resolve maps a File href to a disk object (or $null when missing).
function Read-BvOvf([string]$Text, [string]$Origin, [scriptblock]$Resolve) {
    $x = New-Object xml
    $x.LoadXml($Text.TrimStart([char]0xFEFF))
    $files = @{}; foreach ($f in $x.SelectNodes("//*[local-name()='References']/*[local-name()='File']")) { $files[(Get-BvAttr $f 'id')] = Get-BvAttr $f 'href' }
    $diskFile = @{}; foreach ($d in $x.SelectNodes("//*[local-name()='DiskSection']/*[local-name()='Disk']")) { $diskFile[(Get-BvAttr $d 'diskId')] = Get-BvAttr $d 'fileRef' }
    foreach ($vs in $x.SelectNodes("//*[local-name()='VirtualSystem']")) {
        $nameNode = Get-BvChild $vs 'Name'
        $name = if ($nameNode) { $nameNode.InnerText.Trim() } else { Get-BvAttr $vs 'id' }
        $osSec = $vs.SelectSingleNode(".//*[local-name()='OperatingSystemSection']")
        $os = ''; $guest = ''
        if ($osSec) { $guest = "$(Get-BvAttr $osSec 'osType')"; $desc = Get-BvChild $osSec 'Description'; $os = if ($desc) { $desc.InnerText.Trim() } else { $guest } }
        $cpu = 1; $mem = 0; $nets = @(); $disks = @()
        foreach ($it in $vs.SelectNodes(".//*[local-name()='VirtualHardwareSection']/*[local-name()='Item']")) {
            $rt = (Get-BvChild $it 'ResourceType').InnerText
            $q = Get-BvChild $it 'VirtualQuantity'
            switch ($rt) {
                '3' { if ($q) { $cpu = [int]$q.InnerText } }
                '4' { if ($q) { $u = "$((Get-BvChild $it 'AllocationUnits').InnerText)"
                        $mem = [long]$q.InnerText; if ($u -match '2\^30|giga') { $mem *= 1024 } elseif ($u -match '^byte$') { $mem = [long]($mem / 1MB) } } }
                '10' { $c = Get-BvChild $it 'Connection'; if ($c -and $nets -notcontains $c.InnerText.Trim()) { $nets += $c.InnerText.Trim() } }
                '17' { $hr = Get-BvChild $it 'HostResource'
                       if ($hr) { $id = ($hr.InnerText.Trim() -split '/')[-1]; $fid = if ($diskFile.ContainsKey($id)) { $diskFile[$id] } else { $id }
                           $href = $files[$fid]
                           if ($href) { $d = & $Resolve $href; if ($d) { $disks += $d } else { Write-BvLog WARN "${Origin}: disk $href not found - left out" } } } }
            }
        }
        $fw = $vs.SelectSingleNode(".//*[local-name()='Config' and @*[local-name()='key']='firmware']")
        [pscustomobject]@{ Name = $name; Os = $os; GuestId = $guest; Cpu = $cpu; MemoryMB = [int]$mem
            Firmware = $(if ($fw) { Get-BvAttr $fw 'value' } else { 'bios' }); Networks = $nets; Snapshots = 0; Disks = $disks; Live = $false }
    }
}

# Tar members (512-byte headers: name at 0, octal size at 124, type at 156, ustar prefix at 345).
function Read-BvTar([string]$File) {
    $fs = [IO.File]::OpenRead($File)
    try {
        $h = New-Object byte[] 512
        while ($fs.Position + 512 -le $fs.Length) {
            $got = 0; while ($got -lt 512) { $n = $fs.Read($h, $got, 512 - $got); if ($n -le 0) { break }; $got += $n }
            if ($got -lt 512 -or $h[0] -eq 0) { break }
            $ascii = [Text.Encoding]::ASCII
            $name = $ascii.GetString($h, 0, 100).Split([char]0)[0]
            if ($ascii.GetString($h, 257, 5) -eq 'ustar') { $pre = $ascii.GetString($h, 345, 155).Split([char]0)[0]; if ($pre) { $name = "$pre/$name" } }
            $sz = $ascii.GetString($h, 124, 12).Split([char]0)[0].Trim()
            $size = if ($sz) { [Convert]::ToInt64($sz, 8) } else { [long]0 }
            $at = $fs.Position
            if ($h[156] -eq 0 -or [char]$h[156] -eq '0') { [pscustomobject]@{ Name = ($name -replace '^\./', ''); Offset = $at; Length = $size } }
            $fs.Position = $at + [long]([math]::Ceiling($size / 512) * 512)
        }
    } finally { $fs.Dispose() }
}

function Read-BvOva([string]$File) {
    $members = @(Read-BvTar $File)
    $ovf = $members | Where-Object { $_.Name -match '\.ovf$' } | Select-Object -First 1
    if (-not $ovf) { Write-BvLog WARN "$(Split-Path -Leaf $File): no .ovf inside - skipped"; return }
    $buf = New-Object byte[] $ovf.Length
    $fs = [IO.File]::OpenRead($File)
    try { $fs.Position = $ovf.Offset; $got = 0; while ($got -lt $buf.Length) { $n = $fs.Read($buf, $got, $buf.Length - $got); if ($n -le 0) { break }; $got += $n } } finally { $fs.Dispose() }
    $resolve = { param($href) $m = $members | Where-Object { $_.Name -eq ($href -replace '^\./', '') } | Select-Object -First 1
        if ($m) { New-BvDisk (Join-Path $File $m.Name) $File $m.Offset $m.Length (Split-Path -Leaf $m.Name) } }
    Read-BvOvf ([Text.Encoding]::UTF8.GetString($buf)) (Split-Path -Leaf $File) $resolve
}

# ------------------------------------------------------------ target model ---

function Get-BvFormat([string]$Type) { if ($Type -in 'dir', 'nfs', 'cifs', 'btrfs', 'glusterfs') { 'qcow2' } else { 'raw' } }

function Get-BvNodeFreeMB($Site, [string]$Node) {
    $n = @($Site.nodes) | Where-Object { $_.name -eq $Node } | Select-Object -First 1
    if (-not $n) { return [long]-1 }
    $used = [long]0
    foreach ($v in @($Site.vms)) { if ($v -and $v.node -eq $Node -and $v.status -eq 'running') { $used += [long]$v.memoryMB } }
    [long]$n.memoryMB - $used
}

function Get-BvStorageFreeBytes($Site, [string]$Dir, $St) {
    [long]$St.sizeMB * 1MB - (Get-BvFolderBytes (Join-Path $Dir $St.name))
}

function Get-BvTargetSite {
    if ($null -eq $script:Target) { throw 'not connected to a Proxmox VE target - connect to the target first' }
    Read-BvSite $script:Target.File
}

# Removes a target VM's disk files and its record (the caller saves the site).
function Remove-BvTargetVm($Site, $Vm) {
    foreach ($d in @($Vm.disks)) {
        if (-not $d -or -not $d.file) { continue }
        $p = Join-BvRel $script:Target.Dir $d.file
        if (Test-Path -LiteralPath $p) { Remove-Item -LiteralPath $p -Force }
        $parent = Split-Path -Parent $p
        if ((Test-Path -LiteralPath $parent) -and -not (Get-ChildItem -LiteralPath $parent -Force)) { Remove-Item -LiteralPath $parent -Force }
    }
    Set-BvProp $Site 'vms' @(@($Site.vms) | Where-Object { $_ -and $_.vmid -ne $Vm.vmid })
}

function Set-BvQuarantine([string]$VmName, [bool]$On, [string]$Note) {
    if ($null -eq $script:Source -or $script:Source.Kind -ne 'live') { Write-BvLog INFO "offline source: no source VM to $(if ($On) { 'quarantine' } else { 'un-quarantine' })"; return }
    $site = Read-BvSite $script:Source.File
    $v = @($site.vms) | Where-Object { $_ -and $_.name -eq $VmName } | Select-Object -First 1
    if (-not $v) { Write-BvLog WARN "source VM '$VmName' no longer exists on $($script:Source.Server)"; return }
    if (-not $On -and -not $v.quarantined) { Write-BvLog INFO "source VM '$VmName' was not quarantined"; return }
    Set-BvProp $v 'quarantined' $On
    Set-BvProp $v 'quarantineNote' $(if ($On) { $Note } else { $null })
    Save-BvSite $script:Source.File $site
    Write-BvLog OK $(if ($On) { "source VM '$VmName' quarantined on $($script:Source.Server) ($Note)" } else { "quarantine lifted on $($script:Source.Server): '$VmName'" })
}

# ---------------------------------------------------------------- commands ---

function Invoke-BravevanConnect {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Server, [int]$Port = 443, [pscredential]$Credential)
    $ErrorActionPreference = 'Stop'
    $s = Find-BvSite $Server
    $site = Read-BvSite $s.File
    if ($site.kind -notin 'vcenter', 'esxi') { throw "${Server}:${Port} answered 404 Not Found - not a vCenter/ESXi endpoint" }
    if ($site.port -and $Port -ne [int]$site.port) { throw "dial tcp ${Server}:${Port}: connect: connection refused" }
    if ($null -eq $Credential -or $Credential.UserName -ine "$($site.user)" -or $Credential.GetNetworkCredential().Password -cne "$($site.password)") {
        throw 'Cannot complete login due to an incorrect user name or password.'
    }
    $script:Source = @{ Kind = 'live'; Server = $s.Server; File = $s.File; Dir = $s.Dir }
    $rows = @(Get-BvLiveVms $script:Source | ForEach-Object { ConvertTo-BvRow $_ })
    Write-BvLog OK "CONNECT OK $($s.Server) ($($site.kind) $($site.version), user $($Credential.UserName)) - $($rows.Count) VM(s)"
    $rows
}

function Invoke-BravevanScanOffline {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Path)
    $ErrorActionPreference = 'Stop'
    if (-not (Test-Path -LiteralPath $Path)) { throw "path not found: $Path" }
    $item = Get-Item -LiteralPath $Path
    $files = if ($item.PSIsContainer) { @(Get-ChildItem -LiteralPath $item.FullName -File -Recurse) } else { @($item) }
    $seen = New-Object 'System.Collections.Generic.HashSet[string]' ([StringComparer]::OrdinalIgnoreCase)
    $vms = @()
    foreach ($f in ($files | Sort-Object FullName)) {
        try {
            switch ($f.Extension.ToLowerInvariant()) {
                '.vmx' { $vms += Read-BvVmx $f.FullName $seen }
                '.ova' { $vms += @(Read-BvOva $f.FullName) }
                '.ovf' { $dir = $f.DirectoryName
                         $res = { param($href) $p = Join-BvRel $dir $href
                             if (Test-Path -LiteralPath $p -PathType Leaf) { $p = (Get-Item -LiteralPath $p).FullName; [void]$seen.Add($p); New-BvDisk $p $p } }
                         $vms += @(Read-BvOvf (Get-Content -LiteralPath $f.FullName -Raw) $f.Name $res) }
            }
        } catch { Write-BvLog WARN "$($f.Name): could not be read - $($_.Exception.Message)" }
    }
    foreach ($f in $files) {
        if ($f.Extension -ieq '.vmdk' -and -not $seen.Contains($f.FullName)) {
            $vms += [pscustomobject]@{ Name = $f.BaseName; Os = ''; GuestId = ''; Cpu = 0; MemoryMB = 0; Firmware = 'bios'; Networks = @()
                Snapshots = $(if ($f.Name -match '-\d{6}\.vmdk$') { 1 } else { 0 }); Disks = @(New-BvDisk $f.FullName $f.FullName); Live = $false }
        }
    }
    if ($vms.Count -eq 0) { throw "no VMs found: no .ova, .ovf, .vmx or .vmdk files at $Path" }
    $script:Source = @{ Kind = 'offline'; Path = $item.FullName; Vms = $vms }
    Write-BvLog OK "SCAN OK $($item.FullName) - $($vms.Count) VM(s)"
    $vms | ForEach-Object { ConvertTo-BvRow $_ }
}

function Connect-BravevanPveTarget {
    [CmdletBinding(DefaultParameterSetName = 'Password')]
    param([Parameter(Mandatory)][string]$Server, [int]$Port = 8006, [string]$User, [string]$SshUser = 'root', [string]$SshKeyPath,
        [Parameter(ParameterSetName = 'Password')][string]$Password,
        [Parameter(ParameterSetName = 'Token')][string]$TokenName, [Parameter(ParameterSetName = 'Token')][string]$TokenSecret)
    $ErrorActionPreference = 'Stop'
    $s = Find-BvSite $Server
    $site = Read-BvSite $s.File
    if ($site.kind -ne 'pve') { throw "${Server}:${Port} answered 404 Not Found - not a Proxmox VE API" }
    if ($site.port -and $Port -ne [int]$site.port) { throw "dial tcp ${Server}:${Port}: connect: connection refused" }
    $u = "$User".Trim(); if ($u -and $u -notmatch '@') { $u += '@pam' }
    if ($PSCmdlet.ParameterSetName -eq 'Token') {
        $tid = if ("$TokenName" -match '!') { $TokenName } else { "$u!$TokenName" }
        $ok = @($site.tokens | Where-Object { $_ -and $_.id -ieq $tid -and $_.secret -ceq $TokenSecret }).Count -gt 0
        $how = "token $tid"
    } else {
        $ok = @($site.users | Where-Object { $_ -and $_.name -ieq $u -and $_.password -ceq $Password }).Count -gt 0
        $how = "user $u"
    }
    if (-not $ok) { throw "401 authentication failure: wrong user name, password or token for '$u' on $Server" }
    $script:Target = @{ Server = $s.Server; File = $s.File; Dir = $s.Dir }

    $nodes = @($site.nodes | Where-Object { $_ })
    $online = @($nodes | Where-Object { $_.online }).Count
    $clustered = $null -ne $site.cluster
    $quorate = if ($clustered) { ($online * 2) -gt $nodes.Count } else { $online -gt 0 }
    $nodeRows = foreach ($n in $nodes) {
        $free = [math]::Max([long]0, (Get-BvNodeFreeMB $site $n.name))
        "{0}|{1}|{2}|{3}|{4}|{5}" -f $n.name, $(if ($n.online) { 1 } else { 0 }), [int]$n.cpus, $free, [long]$n.memoryMB, "$($n.address)"
    }
    $stRows = foreach ($st in @($site.storages | Where-Object { $_ })) {
        $free = [math]::Max([long]0, [long][math]::Floor((Get-BvStorageFreeBytes $site $s.Dir $st) / 1MB))
        "{0}|{1}|{2}|{3}|{4}|{5}|{6}" -f $st.name, $st.type, $(if ($st.shared) { 1 } else { 0 }), $(if (@($st.content) -contains 'images') { 1 } else { 0 }), (Get-BvFormat $st.type), $free, [long]$st.sizeMB
    }
    $where = if ($clustered) { "cluster '$($site.cluster.name)' ($online/$($nodes.Count) nodes online$(if (-not $quorate) { ', NOT quorate' }))" } else { "standalone node $($nodes[0].name)" }
    Write-BvLog OK "PVE OK $($s.Server) - Proxmox VE $($site.version), $where, $how, ssh $SshUser"
    foreach ($n in $nodes) { if (-not $n.online) { Write-BvLog WARN "node $($n.name) is offline" } }
    [pscustomobject]@{
        Clustered = [bool]$clustered; ClusterName = $(if ($clustered) { "$($site.cluster.name)" } else { '' }); Quorate = [bool]$quorate
        Version = "$($site.version)"; Nodes = [string[]]@($nodeRows); Storages = [string[]]@($stRows); Bridges = [string[]]@($site.bridges | Where-Object { $_ })
    }
}

function Invoke-BravevanMigrateVmPve {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$VmName, [string]$Node, [string]$Storage, [string]$WorkDir, [string]$NodeAddress,
        [string]$SshUser = 'root', [string]$Bridge, [hashtable]$NetworkMap, [switch]$StartAfter, [switch]$QuarantineSource,
        [switch]$ReplaceExisting, [string]$SshKeyPath, [int]$CpuCount, [int]$MemoryMB)
    $ErrorActionPreference = 'Stop'
    if ($null -eq $script:Source) { throw 'no source: connect to a vCenter/ESXi server or scan offline files first' }
    $vm = Get-BvSourceVms | Where-Object { $_.Name -eq $VmName } | Select-Object -First 1
    $srcLabel = if ($script:Source.Kind -eq 'live') { $script:Source.Server } else { $script:Source.Path }
    if (-not $vm) { throw "VM '$VmName' not found on $srcLabel" }
    $site = Get-BvTargetSite
    $tgt = $script:Target
    $r = [ordered]@{ Status = 'Failed'; Error = ''; VmId = 0; Node = $Node; Storage = $Storage; Disk = ''; Format = ''; Firmware = ''
        Controller = ''; DataDisks = 0; State = 'stopped' }
    $made = New-Object System.Collections.Generic.List[string]   # target files to drop if the VM is never built
    $built = $false; $work = $null; $stage = $null
    try {
        Write-BvLog STATUS 'checking the target'
        Write-BvLog PROGRESS 0
        $n = @($site.nodes) | Where-Object { $_ -and $_.name -eq $Node } | Select-Object -First 1
        if (-not $n) { throw "node '$Node' does not exist on $($tgt.Server)" }
        if (-not $n.online) { throw "node '$Node' is offline" }
        $nodes = @($site.nodes | Where-Object { $_ })
        if ($null -ne $site.cluster -and (@($nodes | Where-Object { $_.online }).Count * 2) -le $nodes.Count) { throw "cluster '$($site.cluster.name)' is not quorate - VMs cannot be created" }
        $st = @($site.storages) | Where-Object { $_ -and $_.name -eq $Storage } | Select-Object -First 1
        if (-not $st) { throw "storage '$Storage' does not exist on $($tgt.Server)" }
        if (@($st.content) -notcontains 'images') { throw "storage '$Storage' does not hold VM disks (no 'images' content)" }
        $fmt = Get-BvFormat $st.type; $r.Format = $fmt
        if ($NodeAddress -and $NodeAddress -ine "$($n.address)" -and $NodeAddress -ine $n.name -and $NodeAddress -ine $tgt.Server) {
            throw "ssh: connect to host $NodeAddress port 22: no route to host (node $Node is at $($n.address))" }
        $sshOk = @($site.sshUsers | Where-Object { $_ }); if ($sshOk.Count -eq 0) { $sshOk = @('root') }
        if ($sshOk -notcontains $SshUser) { throw "ssh: $SshUser@$($n.address): Permission denied (publickey,password)" }
        if ($SshKeyPath -and -not (Test-Path -LiteralPath $SshKeyPath -PathType Leaf)) { throw "ssh: identity file $SshKeyPath not accessible: No such file or directory" }
        $disks = @($vm.Disks)
        if ($disks.Count -eq 0) { throw "'$VmName' has no disk to copy" }
        foreach ($d in $disks) { if ($d.Length -lt 0) { throw "source disk not found: $($d.Label)" } }
        $need = [long]0; foreach ($d in $disks) { $need += $d.Length }
        $bridges = @($site.bridges | Where-Object { $_ })
        $nics = @(foreach ($net in @($vm.Networks)) {
            $b = if ($NetworkMap -and $NetworkMap.ContainsKey($net) -and "$($NetworkMap[$net])") { "$($NetworkMap[$net])" } elseif ($Bridge) { $Bridge } else { $bridges[0] }
            if ($bridges -notcontains $b) { throw "bridge '$b' (for network '$net') does not exist on $Node" }
            [pscustomobject]@{ Net = $net; Bridge = $b } })
        $old = @($site.vms) | Where-Object { $_ -and $_.name -eq $VmName } | Select-Object -First 1
        if ($old) {
            if (-not $ReplaceExisting) { throw "a VM named '$VmName' already exists on $($tgt.Server) (VM $($old.vmid)) - tick Replace existing or rename it" }
            Remove-BvTargetVm $site $old
            Save-BvSite $tgt.File $site
            Write-BvLog WARN "replace existing: removed VM $($old.vmid) '$VmName' and its disks from $($tgt.Server)"
        }
        $free = Get-BvStorageFreeBytes $site $tgt.Dir $st
        if ($need -gt $free) { throw "storage '$Storage' has $([math]::Floor($free / 1MB)) MB free, '$VmName' needs $([math]::Ceiling($need / 1MB)) MB" }
        $win = Test-BvWindows "$($vm.Os) $($vm.GuestId)"
        if ($vm.Snapshots -gt 0) { Write-BvLog WARN "'$VmName' has $($vm.Snapshots) snapshot(s): only the current disk state is copied" }

        # export: source disks -> <WorkDir>/<vm>/export/*.vmdk
        $base = if ($WorkDir) { $WorkDir } else { Join-Path ([IO.Path]::GetTempPath()) 'bravevan-work' }
        $work = Join-Path $base ($VmName -replace '[^A-Za-z0-9._-]', '_')
        $exp = Join-Path $work 'export'
        New-Item -ItemType Directory -Path $exp -Force | Out-Null
        Write-BvLog STATUS "exporting $($disks.Count) disk(s) from $srcLabel"
        Write-BvLog EXPORTINFO "$exp`t$need`t$VmName"
        $local = @(for ($i = 0; $i -lt $disks.Count; $i++) {
            $to = Join-Path $exp ('{0}-{1}.vmdk' -f $i, ([IO.Path]::GetFileNameWithoutExtension($disks[$i].Name)))
            Copy-BvBytes $disks[$i].Path $disks[$i].Offset $disks[$i].Length $to $null
            $to })
        Write-BvLog INFO "exported $($disks.Count) disk(s) of '$VmName' ($need bytes) to $exp"
        Write-BvLog PROGRESS 5

        # next free VMID across the whole target, from 100
        $ids = @($site.vms | Where-Object { $_ } | ForEach-Object { [int]$_.vmid })
        $id = 100; while ($ids -contains $id) { $id++ }
        $r.VmId = $id
        $stage = Join-Path (Join-Path $tgt.Dir '.incoming') $Node
        $fileBased = $fmt -eq 'qcow2'
        $vols = @()
        for ($i = 0; $i -lt $local.Count; $i++) {
            $data = if ($i -gt 0) { "`tdata" } else { '' }
            $leaf = "vm-$id-disk-$i.$fmt"
            # convert: the stand-in copies the bytes unchanged; writing $fmt is the real engine's qemu-img job
            Write-BvLog STATUS "converting disk $($i + 1)/$($local.Count) to $fmt"
            $conv = Join-Path $work $leaf
            Copy-BvBytes $local[$i] 0 (Get-Item -LiteralPath $local[$i]).Length $conv { param($d, $t) Write-BvLog CONVERTINFO ([string][int][math]::Floor($d * 100 / $t)) }
            $len = (Get-Item -LiteralPath $conv).Length
            # upload to the node's staging folder, then the node copies it into the storage
            Write-BvLog STATUS "copying disk $($i + 1)/$($local.Count) to $Node"
            $staged = Join-Path $stage $leaf
            Write-BvLog COPYINFO "$staged`t$len`t$VmName$data"
            Copy-BvBytes $conv 0 $len $staged $null
            Write-BvLog COPYING (([double]($len / 1GB)).ToString('0.######', [Globalization.CultureInfo]::InvariantCulture))
            if ($i -eq 0) { Write-BvLog PROGRESS 60 }
            $rel = "$Storage/images/$id/$leaf"
            $vol = if ($fileBased) { "${Storage}:$id/$leaf" } else { "${Storage}:vm-$id-disk-$i" }
            Write-BvLog INFO "importing into VM $id on ${Node}: $(if ($i -eq 0) { 'disk' } else { 'data disk' }) $vol"
            Write-BvLog HOSTCOPY "$len`t$VmName$data"
            $final = Join-BvRel $tgt.Dir $rel
            $made.Add($final)
            Copy-BvBytes $staged 0 $len $final { param($d, $t) Write-BvLog HOSTCOPYP "$d`t$t" }
            Remove-Item -LiteralPath $staged -Force
            $h1 = (Get-FileHash -LiteralPath $conv -Algorithm SHA256).Hash; $h2 = (Get-FileHash -LiteralPath $final -Algorithm SHA256).Hash
            if ($h1 -ne $h2) { Write-BvLog ERROR "integrity check FAILED for $vol"; throw "integrity check failed for $vol" }
            Write-BvLog OK "integrity check passed: $vol (sha256 $($h2.Substring(0, 16).ToLowerInvariant())..., $len bytes)"
            $slot = if ($win) { "sata$i" } else { "scsi$i" }
            $vols += [pscustomobject]@{ slot = $slot; volid = $vol; file = $rel; bytes = $len }
            if ($i -eq 0) { Write-BvLog PROGRESS 95 }
        }

        # build the VM on the node
        Write-BvLog STATUS "building VM $id on $Node"
        $cores = if ($CpuCount -gt 0) { $CpuCount } elseif ($vm.Cpu -gt 0) { $vm.Cpu } else { 1 }
        $memMB = if ($MemoryMB -gt 0) { $MemoryMB } elseif ($vm.MemoryMB -gt 0) { $vm.MemoryMB } else { 1024 }
        $r.Firmware = if ("$($vm.Firmware)" -match '(?i)efi') { 'ovmf' } else { 'seabios' }
        $r.Controller = if ($win) { 'sata' } else { 'virtio-scsi-single' }
        $model = if ($win) { 'e1000e' } else { 'virtio' }
        $netCfg = @(for ($k = 0; $k -lt $nics.Count; $k++) { Write-BvLog INFO "net${k}: $($nics[$k].Net) -> $($nics[$k].Bridge)"; "$model,bridge=$($nics[$k].Bridge)" })
        if ($win) { Write-BvLog INFO "Windows guest: disks on SATA so it boots without the storage driver (STOP 0x7B otherwise)" }
        $rec = [pscustomobject]@{ vmid = $id; name = $VmName; node = $Node; status = 'stopped'; cores = $cores; memoryMB = $memMB
            ostype = $(if ($win) { 'win10' } elseif ($vm.Os -or $vm.GuestId) { 'l26' } else { 'other' }); bios = $r.Firmware; controller = $r.Controller
            disks = @($vols); nets = $netCfg; source = "$srcLabel/$VmName" }
        Set-BvProp $site 'vms' @(@($site.vms | Where-Object { $_ }) + $rec)
        Save-BvSite $tgt.File $site
        $built = $true
        $r.Disk = $vols[0].volid; $r.DataDisks = $vols.Count - 1; $r.Storage = $Storage; $r.Node = $Node
        Write-BvLog OK "VM $id '$VmName' built on $Node ($cores cores, $memMB MB, $($r.Firmware), $($r.Controller), $($vols.Count) disk(s), $($netCfg.Count) NIC(s))"
        Write-BvLog PROGRESS 98

        if ($StartAfter) {
            $site = Read-BvSite $tgt.File
            $freeMB = Get-BvNodeFreeMB $site $Node
            if ($memMB -le $freeMB) {
                (@($site.vms) | Where-Object { $_ -and $_.vmid -eq $id }).status = 'running'
                Save-BvSite $tgt.File $site
                $r.State = 'running'
                Write-BvLog OK "VM $id started on $Node"
            } else { Write-BvLog WARN "VM $id not started: it needs $memMB MB, node $Node has $freeMB MB free" }
        }
        if ($QuarantineSource) { Set-BvQuarantine $VmName $true "migrated to $($tgt.Server) VM $id" }
        $r.Status = 'Migrated'
        Write-BvLog PROGRESS 100
        Write-BvLog OK "MIGRATED '$VmName' -> $($tgt.Server) VM $id on $Node ($Storage, $fmt, $($r.State))"
    } catch {
        if ($_.Exception -is [System.Management.Automation.PipelineStoppedException]) { throw }
        $r.Status = 'Failed'; $r.Error = $_.Exception.Message; if (-not $built) { $r.VmId = 0 }
        Write-BvLog ERROR "'$VmName' failed: $($r.Error)"
    } finally {
        # no logging here: after a stop the pipeline takes no more output
        if (-not $built) { foreach ($f in $made) { if (Test-Path -LiteralPath $f) { Remove-Item -LiteralPath $f -Force -ErrorAction SilentlyContinue }
                $p = Split-Path -Parent $f; if ((Test-Path -LiteralPath $p) -and -not (Get-ChildItem -LiteralPath $p -Force)) { Remove-Item -LiteralPath $p -Force -ErrorAction SilentlyContinue } } }
        if ($stage -and (Test-Path -LiteralPath $stage)) { Get-ChildItem -LiteralPath $stage -Filter "vm-$($r.VmId)-disk-*" -File | Remove-Item -Force -ErrorAction SilentlyContinue }
        if ($work -and (Test-Path -LiteralPath $work)) { Remove-Item -LiteralPath $work -Recurse -Force -ErrorAction SilentlyContinue }
    }
    [pscustomobject]$r
}

function Invoke-BravevanRollbackPve {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$VmName, [int]$VmId, [switch]$UnquarantineSource, [string]$Node)
    $ErrorActionPreference = 'Stop'
    if ($VmId -gt 0) {
        $site = Get-BvTargetSite
        $v = @($site.vms) | Where-Object { $_ -and [int]$_.vmid -eq $VmId } | Select-Object -First 1
        if (-not $v) { throw "VM $VmId does not exist on $($script:Target.Server)" }
        if ($v.name -ne $VmName) { throw "VM $VmId on $($script:Target.Server) is '$($v.name)', not '$VmName' - nothing removed" }
        if ($Node -and $v.node -ne $Node) { throw "VM $VmId is on node $($v.node), not $Node - nothing removed" }
        if ($v.status -eq 'running') { Write-BvLog OK "VM $VmId stopped on $($v.node)" }
        Remove-BvTargetVm $site $v
        Save-BvSite $script:Target.File $site
        Write-BvLog OK "ROLLBACK: removed VM $VmId '$VmName' and $(@($v.disks).Count) disk(s) from $($script:Target.Server)"
    } else { Write-BvLog OK "ROLLBACK: no VM was built for '$VmName' - nothing to remove on the target" }
    if ($UnquarantineSource) { Set-BvQuarantine $VmName $false '' }
}

Export-ModuleMember -Function Invoke-BravevanConnect, Invoke-BravevanScanOffline, Connect-BravevanPveTarget, Invoke-BravevanMigrateVmPve, Invoke-BravevanRollbackPve
