# STAND-IN for the Bravevan engine. The real engine drives vCenter/ESXi through govc, converts disks with
# qemu-img, uploads over SSH and builds VMs through the Proxmox VE API; none of that is rebuilt here.
# This stand-in plays those servers from "sites" (<server>.json plus a <server>/ folder of small files) in
# $env:BRAVEVAN_STANDIN, else the 'sites' folder beside the program. Answers are computed from those files and
# the inputs; what a migration changes is written back there. BRAVEVAN_STANDIN_DELAY_MS = ms to sleep per chunk.

$script:Source = $null   # @{ Kind='live'; Server; File; Dir } or @{ Kind='offline'; Path; Vms }
$script:Target = $null   # @{ Server; File; Dir }
$script:ChunkBytes = 65536

# ------------------------------------------------------------------ helpers ---

function Write-BvLog([string]$Level, [string]$Text) { Write-Information -MessageData $Text -Tags $Level }

function Get-BvSitesDir {
    $d = $env:BRAVEVAN_STANDIN
    if ([string]::IsNullOrWhiteSpace($d)) { $d = Join-Path $PSScriptRoot (Join-Path '..' (Join-Path '..' 'sites')) }
    [IO.Path]::GetFullPath($d)
}

# A server name picks <name>.json in the sites folder; any other name is a host that does not resolve.
function Find-BvSite([string]$Server) {
    $name = "$Server".Trim(); $dir = Get-BvSitesDir
    if ($name -match '^[A-Za-z0-9][A-Za-z0-9._-]*$' -and (Test-Path -LiteralPath $dir)) {
        $f = Get-ChildItem -LiteralPath $dir -File -Filter '*.json' | Where-Object { $_.BaseName -ieq $name } | Select-Object -First 1
        if ($f) { return @{ Server = $name; File = $f.FullName; Dir = (Join-Path $dir $f.BaseName) } }
    }
    throw "dial tcp: lookup ${name}: no such host"
}

function Read-BvSite([string]$File) { Get-Content -LiteralPath $File -Raw | ConvertFrom-Json }
function Save-BvSite([string]$File, $Site) { [IO.File]::WriteAllText($File, ($Site | ConvertTo-Json -Depth 20)) }
function Set-BvProp($Obj, [string]$Name, $Value) { $Obj | Add-Member -NotePropertyName $Name -NotePropertyValue $Value -Force }
function Find-BvItem($List, [string]$Prop, $Value) { @($List) | Where-Object { $_ -and $_.$Prop -eq $Value } | Select-Object -First 1 }

# 'a/b/c' as stored in the JSON -> a path under $Root with this system's separators.
function Join-BvRel([string]$Root, [string]$Rel) {
    foreach ($part in ($Rel -split '[\\/]')) { if ($part -and $part -ne '.' -and $part -ne '..') { $Root = Join-Path $Root $part } }
    $Root
}

function Get-BvAttr($Node, [string]$LocalName) { if ($Node) { foreach ($a in $Node.Attributes) { if ($a.LocalName -eq $LocalName) { return $a.Value } } } }
function Get-BvChild($Node, [string]$LocalName) { $Node.SelectSingleNode("*[local-name()='$LocalName']") }
function Test-BvWindows($Vm) { "$($Vm.Os) $($Vm.GuestId)" -match '(?i)windows|\bwin' }

# Copies $Length bytes of $From (from $Offset) to $To in chunks; $OnChunk gets (done, total) after each.
# A pipeline stop (PowerShell.Stop) lands between chunks; the finally closes both files.
function Copy-BvBytes([string]$From, [long]$Offset, [long]$Length, [string]$To, [scriptblock]$OnChunk) {
    $cpDelay = 0; [void][int]::TryParse("$env:BRAVEVAN_STANDIN_DELAY_MS", [ref]$cpDelay)
    New-Item -ItemType Directory -Path (Split-Path -Parent $To) -Force | Out-Null
    $cpBuf = New-Object byte[] $script:ChunkBytes
    $cpIn = [IO.File]::OpenRead($From); $cpOut = $null
    try {
        $cpOut = [IO.File]::Create($To); $cpIn.Position = $Offset; $cpDone = [long]0
        while ($cpDone -lt $Length) {
            $cpGot = $cpIn.Read($cpBuf, 0, [int][math]::Min([long]$cpBuf.Length, $Length - $cpDone))
            if ($cpGot -le 0) { throw "unexpected end of $From" }
            $cpOut.Write($cpBuf, 0, $cpGot); $cpOut.Flush(); $cpDone += $cpGot
            if ($cpDelay -gt 0) { Start-Sleep -Milliseconds $cpDelay }
            if ($OnChunk) { & $OnChunk $cpDone $Length }
        }
    } finally { $cpIn.Dispose(); if ($cpOut) { $cpOut.Dispose() } }
}

function Get-BvFolderBytes([string]$Dir) {
    if (-not (Test-Path -LiteralPath $Dir)) { return [long]0 }
    [long](Get-ChildItem -LiteralPath $Dir -File -Recurse -Force | Measure-Object -Property Length -Sum).Sum
}

# ----------------------------------------------------------- source models ---
# Every source VM: Name, Os, GuestId, Cpu, MemoryMB, Firmware, Networks, Snapshots, Disks (Label, Path, Offset, Length, Name).

function New-BvDisk([string]$Label, [string]$Path, [long]$Offset = 0, [long]$Length = -1) {
    if ($Length -lt 0 -and (Test-Path -LiteralPath $Path -PathType Leaf)) { $Length = (Get-Item -LiteralPath $Path).Length }
    [pscustomobject]@{ Label = $Label; Path = $Path; Offset = $Offset; Length = $Length; Name = (Split-Path -Leaf $Label) }
}

function New-BvVm($Name, $Os, $Guest, $Cpu, $Mem, $Fw, $Nets, $Snaps, $Disks) {
    [pscustomobject]@{ Name = "$Name"; Os = "$Os"; GuestId = "$Guest"; Cpu = [int]$Cpu; MemoryMB = [int]$Mem; Firmware = "$Fw"
        Networks = @($Nets | Where-Object { $_ }); Snapshots = [int]$Snaps; Disks = @($Disks | Where-Object { $_ }) }
}

function Get-BvLiveVms($Src) {
    foreach ($v in @((Read-BvSite $Src.File).vms)) {
        $disks = foreach ($d in @($v.disks)) { if ("$d" -match '^\[(.+?)\]\s*(.+)$') { New-BvDisk "$d" (Join-BvRel (Join-Path $Src.Dir $Matches[1]) $Matches[2]) } }
        New-BvVm $v.name $v.os $v.guestId $v.cpu $v.memoryMB $v.firmware $v.networks @($v.snapshots).Count $disks
    }
}

function Get-BvSourceVms { if ($script:Source.Kind -eq 'live') { Get-BvLiveVms $script:Source } else { $script:Source.Vms } }

function ConvertTo-BvRow($Vm) {
    $st, $why = if ($Vm.Disks.Count -eq 0) { 'manual', 'no disk to copy - nothing to migrate; rebuild it by hand on the target' }
        elseif ($Vm.Snapshots -gt 0) { 'user', "has $($Vm.Snapshots) snapshot(s) - consolidate snapshots first" }
        elseif (Test-BvWindows $Vm) { 'prep', 'Windows guest - needs its storage driver before first boot (STOP 0x7B)' }
        else { 'ready', '' }
    $bytes = [long]0; foreach ($d in $Vm.Disks) { if ($d.Length -gt 0) { $bytes += $d.Length } }
    [pscustomobject]@{
        Name = $Vm.Name; Os = $(if ($Vm.Os) { $Vm.Os } else { 'unknown' }); Cpu = $Vm.Cpu; MemGB = [double][math]::Round($Vm.MemoryMB / 1024, 3)
        DiskGb = [double][math]::Round($bytes / 1GB, 6); DiskFiles = [string[]]@($Vm.Disks | ForEach-Object { $_.Label })
        Networks = [string[]]$Vm.Networks; Status = $st; Reason = $why; NeedsFix = ($st -ne 'ready')
    }
}

# .vmx: key = "value" lines. $Seen collects the disks it uses, so they are not listed again as bare disks.
function Read-BvVmx([string]$File, $Seen) {
    $kv = @{}
    foreach ($line in Get-Content -LiteralPath $File) { if ($line -match '^\s*([^#=\s][^=]*?)\s*=\s*"?(.*?)"?\s*$') { $kv[$Matches[1]] = $Matches[2] } }
    $disks = @(); $nets = @(); $deltas = 0
    foreach ($k in ($kv.Keys | Sort-Object)) {
        $dev = if ($k -match '^((?:scsi|sata|ide|nvme)\d+:\d+)\.filename$') { $Matches[1] }
        if ($dev -and $kv[$k] -match '\.vmdk$' -and $kv["$dev.present"] -ne 'FALSE') {
            $p = if ([IO.Path]::IsPathRooted($kv[$k])) { $kv[$k] } else { Join-Path (Split-Path -Parent $File) $kv[$k] }
            if ($kv[$k] -match '-\d{6}\.vmdk$') { $deltas++ }
            if (Test-Path -LiteralPath $p -PathType Leaf) { $p = (Get-Item -LiteralPath $p).FullName; [void]$Seen.Add($p); $disks += New-BvDisk $p $p }
            else { Write-BvLog WARN "$(Split-Path -Leaf $File): disk $($kv[$k]) not found - left out" }
        }
        if ($k -match '^(ethernet\d+)\.networkname$' -and $kv["$($Matches[1]).present"] -ne 'FALSE' -and $nets -notcontains $kv[$k]) { $nets += $kv[$k] }
    }
    $name = if ($kv['displayName']) { $kv['displayName'] } else { [IO.Path]::GetFileNameWithoutExtension($File) }
    $cpu = if ($kv['numvcpus']) { $kv['numvcpus'] } else { 1 }
    New-BvVm $name $kv['guestOS'] $kv['guestOS'] $cpu $kv['memsize'] $(if ($kv['firmware']) { $kv['firmware'] } else { 'bios' }) $nets $deltas $disks
}

# OVF descriptor text; $Resolve maps a File href to a disk object ($null when missing).
function Read-BvOvf([string]$Text, [string]$Origin, [scriptblock]$Resolve) {
    $x = New-Object xml; $x.LoadXml($Text.TrimStart([char]0xFEFF))
    $files = @{}; foreach ($f in $x.SelectNodes("//*[local-name()='References']/*[local-name()='File']")) { $files[(Get-BvAttr $f 'id')] = Get-BvAttr $f 'href' }
    $diskFile = @{}; foreach ($d in $x.SelectNodes("//*[local-name()='DiskSection']/*[local-name()='Disk']")) { $diskFile[(Get-BvAttr $d 'diskId')] = Get-BvAttr $d 'fileRef' }
    foreach ($vs in $x.SelectNodes("//*[local-name()='VirtualSystem']")) {
        $name = if (Get-BvChild $vs 'Name') { (Get-BvChild $vs 'Name').InnerText.Trim() } else { Get-BvAttr $vs 'id' }
        $osSec = $vs.SelectSingleNode(".//*[local-name()='OperatingSystemSection']")
        $guest = "$(Get-BvAttr $osSec 'osType')"; $os = if ($osSec -and (Get-BvChild $osSec 'Description')) { (Get-BvChild $osSec 'Description').InnerText.Trim() } else { $guest }
        $cpu = 1; $mem = 0; $nets = @(); $disks = @()
        foreach ($it in $vs.SelectNodes(".//*[local-name()='VirtualHardwareSection']/*[local-name()='Item']")) {
            $q = Get-BvChild $it 'VirtualQuantity'
            switch ((Get-BvChild $it 'ResourceType').InnerText) {
                '3' { $cpu = [int]$q.InnerText }
                '4' { $mem = [long]$q.InnerText; if ("$((Get-BvChild $it 'AllocationUnits').InnerText)" -match '2\^30') { $mem *= 1024 } }
                '10' { $c = (Get-BvChild $it 'Connection').InnerText.Trim(); if ($nets -notcontains $c) { $nets += $c } }
                '17' { $id = ((Get-BvChild $it 'HostResource').InnerText.Trim() -split '/')[-1]
                       $href = $files[$(if ($diskFile.ContainsKey($id)) { $diskFile[$id] } else { $id })]
                       $d = if ($href) { & $Resolve $href }
                       if ($d) { $disks += $d } else { Write-BvLog WARN "${Origin}: disk $href not found - left out" } }
            }
        }
        $fw = $vs.SelectSingleNode(".//*[local-name()='Config' and @*[local-name()='key']='firmware']")
        New-BvVm $name $os $guest $cpu $mem $(if ($fw) { Get-BvAttr $fw 'value' } else { 'bios' }) $nets 0 $disks
    }
}

function Read-BvBytes([string]$File, [long]$Offset, [int]$Count) {
    $buf = New-Object byte[] $Count; $fs = [IO.File]::OpenRead($File)
    try { $fs.Position = $Offset; $got = 0; while ($got -lt $Count) { $n = $fs.Read($buf, $got, $Count - $got); if ($n -le 0) { break }; $got += $n } } finally { $fs.Dispose() }
    $buf
}

# Tar members: 512-byte headers, name at 0, octal size at 124, type at 156, ustar prefix at 345.
function Read-BvTar([string]$File) {
    $len = (Get-Item -LiteralPath $File).Length; $at = [long]0; $ascii = [Text.Encoding]::ASCII
    while ($at + 512 -le $len) {
        $h = Read-BvBytes $File $at 512
        if ($h[0] -eq 0) { break }
        $name = $ascii.GetString($h, 0, 100).Split([char]0)[0]
        if ($ascii.GetString($h, 257, 5) -eq 'ustar') { $pre = $ascii.GetString($h, 345, 155).Split([char]0)[0]; if ($pre) { $name = "$pre/$name" } }
        $sz = $ascii.GetString($h, 124, 12).Split([char]0)[0].Trim()
        $size = if ($sz) { [Convert]::ToInt64($sz, 8) } else { [long]0 }
        if ($h[156] -eq 0 -or $h[156] -eq 48) { [pscustomobject]@{ Name = ($name -replace '^\./', ''); Offset = $at + 512; Length = $size } }
        $at += 512 + [long]([math]::Ceiling($size / 512) * 512)
    }
}

function Read-BvOva([string]$File) {
    $members = @(Read-BvTar $File)
    $ovf = $members | Where-Object { $_.Name -match '\.ovf$' } | Select-Object -First 1
    if (-not $ovf) { Write-BvLog WARN "$(Split-Path -Leaf $File): no .ovf inside - skipped"; return }
    $resolve = { param($href) $m = Find-BvItem $members 'Name' ($href -replace '^\./', ''); if ($m) { New-BvDisk (Join-Path $File $m.Name) $File $m.Offset $m.Length } }
    Read-BvOvf ([Text.Encoding]::UTF8.GetString((Read-BvBytes $File $ovf.Offset $ovf.Length))) (Split-Path -Leaf $File) $resolve
}

# ------------------------------------------------------------ target model ---

function Get-BvFormat([string]$Type) { if ($Type -in 'dir', 'nfs', 'cifs', 'btrfs', 'glusterfs') { 'qcow2' } else { 'raw' } }
function Test-BvQuorate($Site) { $n = @($Site.nodes); (@($n | Where-Object { $_.online }).Count * 2) -gt $n.Count }

function Get-BvNodeFreeMB($Site, [string]$Node) {
    $used = [long]0; foreach ($v in @($Site.vms)) { if ($v.node -eq $Node -and $v.status -eq 'running') { $used += [long]$v.memoryMB } }
    [long](Find-BvItem $Site.nodes 'name' $Node).memoryMB - $used
}

function Get-BvStorageFreeBytes([string]$Dir, $St) { [long]$St.sizeMB * 1MB - (Get-BvFolderBytes (Join-Path $Dir $St.name)) }

function Get-BvTargetSite {
    if ($null -eq $script:Target) { throw 'not connected to a Proxmox VE target - connect to the target first' }
    Read-BvSite $script:Target.File
}

# Removes a target VM's disk files and its record (the caller saves the site).
function Remove-BvTargetVm($Site, $Vm) {
    foreach ($d in @($Vm.disks)) {
        $p = Join-BvRel $script:Target.Dir $d.file
        if (Test-Path -LiteralPath $p) { Remove-Item -LiteralPath $p -Force }
        $parent = Split-Path -Parent $p
        if ((Test-Path -LiteralPath $parent) -and -not (Get-ChildItem -LiteralPath $parent -Force)) { Remove-Item -LiteralPath $parent -Force }
    }
    Set-BvProp $Site 'vms' @(@($Site.vms) | Where-Object { $_.vmid -ne $Vm.vmid })
}

function Set-BvQuarantine([string]$VmName, [bool]$On, [string]$Note) {
    $what = if ($On) { 'quarantine' } else { 'un-quarantine' }
    if ($script:Source.Kind -ne 'live') { Write-BvLog INFO "offline source: no source VM to $what"; return }
    $site = Read-BvSite $script:Source.File
    $v = Find-BvItem $site.vms 'name' $VmName
    if (-not $v) { Write-BvLog WARN "source VM '$VmName' no longer exists on $($script:Source.Server)"; return }
    if (-not $On -and -not $v.quarantined) { Write-BvLog INFO "source VM '$VmName' was not quarantined"; return }
    Set-BvProp $v 'quarantined' $On; Set-BvProp $v 'quarantineNote' $(if ($On) { $Note })
    Save-BvSite $script:Source.File $site
    Write-BvLog OK $(if ($On) { "source VM '$VmName' quarantined on $($script:Source.Server) ($Note)" } else { "quarantine lifted on $($script:Source.Server): '$VmName'" })
}

# ---------------------------------------------------------------- commands ---

function Invoke-BravevanConnect {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Server, [int]$Port = 443, [pscredential]$Credential)
    $ErrorActionPreference = 'Stop'
    $s = Find-BvSite $Server; $site = Read-BvSite $s.File
    if ($site.kind -notin 'vcenter', 'esxi') { throw "${Server}:${Port} answered 404 Not Found - not a vCenter/ESXi endpoint" }
    if ($site.port -and $Port -ne $site.port) { throw "dial tcp ${Server}:${Port}: connect: connection refused" }
    if (-not $Credential -or $Credential.UserName -ine $site.user -or $Credential.GetNetworkCredential().Password -cne $site.password) {
        throw 'Cannot complete login due to an incorrect user name or password.' }
    $script:Source = @{ Kind = 'live'; Server = $s.Server; File = $s.File; Dir = $s.Dir }
    $rows = @(Get-BvLiveVms $script:Source | ForEach-Object { ConvertTo-BvRow $_ })
    Write-BvLog OK "CONNECT OK $($s.Server) ($($site.kind) $($site.version), $($Credential.UserName)) - $($rows.Count) VM(s)"
    $rows
}

function Invoke-BravevanScanOffline {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Path)
    $ErrorActionPreference = 'Stop'
    if (-not (Test-Path -LiteralPath $Path)) { throw "path not found: $Path" }
    $item = Get-Item -LiteralPath $Path
    $files = @(if ($item.PSIsContainer) { Get-ChildItem -LiteralPath $item.FullName -File -Recurse | Sort-Object FullName } else { $item })
    $seen = New-Object 'System.Collections.Generic.HashSet[string]' ([StringComparer]::OrdinalIgnoreCase)
    $vms = @(foreach ($f in $files) {
        try {
            switch ($f.Extension) {
                '.vmx' { Read-BvVmx $f.FullName $seen }
                '.ova' { Read-BvOva $f.FullName }
                '.ovf' { $ovfDir = $f.DirectoryName   # (Read-BvOvf has a $f of its own)
                         $res = { param($href) $p = Join-BvRel $ovfDir $href
                             if (Test-Path -LiteralPath $p -PathType Leaf) { $p = (Get-Item -LiteralPath $p).FullName; [void]$seen.Add($p); New-BvDisk $p $p } }
                         Read-BvOvf (Get-Content -LiteralPath $f.FullName -Raw) $f.Name $res }
            }
        } catch { Write-BvLog WARN "$($f.Name): could not be read - $($_.Exception.Message)" }
    })
    foreach ($f in $files) {   # a .vmdk no descriptor uses is a VM of its own: one disk, unknown OS
        if ($f.Extension -eq '.vmdk' -and -not $seen.Contains($f.FullName)) {
            $vms += New-BvVm $f.BaseName '' '' 0 0 'bios' @() ([int]($f.Name -match '-\d{6}\.vmdk$')) (New-BvDisk $f.FullName $f.FullName) }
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
    $s = Find-BvSite $Server; $site = Read-BvSite $s.File
    if ($site.kind -ne 'pve') { throw "${Server}:${Port} answered 404 Not Found - not a Proxmox VE API" }
    if ($site.port -and $Port -ne $site.port) { throw "dial tcp ${Server}:${Port}: connect: connection refused" }
    $u = "$User".Trim(); if ($u -and $u -notmatch '@') { $u += '@pam' }
    if ($PSCmdlet.ParameterSetName -eq 'Token') {
        $how = if ("$TokenName" -match '!') { $TokenName } else { "$u!$TokenName" }
        $ok = @($site.tokens | Where-Object { $_.id -ieq $how -and $_.secret -ceq $TokenSecret }).Count
    } else { $how = $u; $ok = @($site.users | Where-Object { $_.name -ieq $u -and $_.password -ceq $Password }).Count }
    if (-not $ok) { throw "401 authentication failure: wrong user name, password or token for '$u' on $Server" }
    $script:Target = @{ Server = $s.Server; File = $s.File; Dir = $s.Dir }
    $nodes = @($site.nodes); $online = @($nodes | Where-Object { $_.online }).Count
    $clustered = $null -ne $site.cluster; $quorate = if ($clustered) { Test-BvQuorate $site } else { $online -gt 0 }
    $nodeRows = foreach ($n in $nodes) {
        '{0}|{1}|{2}|{3}|{4}|{5}' -f $n.name, [int][bool]$n.online, [int]$n.cpus, [math]::Max(0, (Get-BvNodeFreeMB $site $n.name)), [long]$n.memoryMB, $n.address }
    $stRows = foreach ($st in @($site.storages)) {
        $free = [math]::Max(0, [math]::Floor((Get-BvStorageFreeBytes $s.Dir $st) / 1MB))
        '{0}|{1}|{2}|{3}|{4}|{5}|{6}' -f $st.name, $st.type, [int][bool]$st.shared, [int](@($st.content) -contains 'images'), (Get-BvFormat $st.type), $free, [long]$st.sizeMB }
    $where = if ($clustered) { "cluster '$($site.cluster.name)', $online/$($nodes.Count) nodes online$(if (-not $quorate) { ', NOT quorate' })" } else { "standalone node $($nodes[0].name)" }
    Write-BvLog OK "PVE OK $($s.Server) - Proxmox VE $($site.version), $where ($how, ssh $SshUser)"
    foreach ($n in $nodes) { if (-not $n.online) { Write-BvLog WARN "node $($n.name) is offline" } }
    [pscustomobject]@{
        Clustered = $clustered; ClusterName = $(if ($clustered) { "$($site.cluster.name)" } else { '' }); Quorate = [bool]$quorate; Version = "$($site.version)"
        Nodes = [string[]]@($nodeRows); Storages = [string[]]@($stRows); Bridges = [string[]]@($site.bridges)
    }
}

function Invoke-BravevanMigrateVmPve {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$VmName, [string]$Node, [string]$Storage, [string]$WorkDir, [string]$NodeAddress,
        [string]$SshUser = 'root', [string]$Bridge, [hashtable]$NetworkMap, [switch]$StartAfter, [switch]$QuarantineSource,
        [switch]$ReplaceExisting, [string]$SshKeyPath, [int]$CpuCount, [int]$MemoryMB)
    $ErrorActionPreference = 'Stop'
    if ($null -eq $script:Source) { throw 'no source: connect to a vCenter/ESXi server or scan offline files first' }
    $src = if ($script:Source.Kind -eq 'live') { $script:Source.Server } else { $script:Source.Path }
    $vm = Find-BvItem (Get-BvSourceVms) 'Name' $VmName
    if (-not $vm) { throw "VM '$VmName' not found on $src" }
    $site = Get-BvTargetSite; $tgt = $script:Target
    $r = [ordered]@{ Status = 'Failed'; Error = ''; VmId = 0; Node = $Node; Storage = $Storage; Disk = ''; Format = ''; Firmware = ''
        Controller = ''; DataDisks = 0; State = 'stopped' }
    $made = New-Object System.Collections.Generic.List[string]   # target files to drop if the VM is never built
    $built = $false; $work = $null; $stage = $null
    try {
        Write-BvLog STATUS 'checking the target'; Write-BvLog PROGRESS 0
        $n = Find-BvItem $site.nodes 'name' $Node
        if (-not $n) { throw "node '$Node' does not exist on $($tgt.Server)" }
        if (-not $n.online) { throw "node '$Node' is offline" }
        if ($null -ne $site.cluster -and -not (Test-BvQuorate $site)) { throw "cluster '$($site.cluster.name)' is not quorate - VMs cannot be created" }
        $st = Find-BvItem $site.storages 'name' $Storage
        if (-not $st) { throw "storage '$Storage' does not exist on $($tgt.Server)" }
        if (@($st.content) -notcontains 'images') { throw "storage '$Storage' does not hold VM disks (no 'images' content)" }
        $fmt = $r.Format = Get-BvFormat $st.type
        if ($NodeAddress -and $NodeAddress -notin "$($n.address)", $n.name, $tgt.Server) { throw "ssh: connect to host $NodeAddress port 22: no route to host (node $Node is $($n.address))" }
        if (@($(if ($site.sshUsers) { $site.sshUsers } else { 'root' })) -notcontains $SshUser) { throw "ssh: $SshUser@$($n.address): Permission denied (publickey,password)" }
        if ($SshKeyPath -and -not (Test-Path -LiteralPath $SshKeyPath -PathType Leaf)) { throw "ssh: identity file $SshKeyPath not accessible" }
        $disks = $vm.Disks; $need = [long]0
        if ($disks.Count -eq 0) { throw "'$VmName' has no disk to copy" }
        foreach ($d in $disks) { if ($d.Length -lt 0) { throw "source disk not found: $($d.Label)" }; $need += $d.Length }
        $bridges = @($site.bridges)
        $nics = @(foreach ($net in $vm.Networks) {
            $b = if ($NetworkMap -and "$($NetworkMap[$net])") { "$($NetworkMap[$net])" } elseif ($Bridge) { $Bridge } else { $bridges[0] }
            if ($bridges -notcontains $b) { throw "bridge '$b' (for network '$net') does not exist on $Node" }
            @{ Net = $net; Bridge = $b } })
        $old = Find-BvItem $site.vms 'name' $VmName
        if ($old) {
            if (-not $ReplaceExisting) { throw "a VM named '$VmName' already exists on $($tgt.Server) (VM $($old.vmid)) - tick Replace existing or rename it" }
            Remove-BvTargetVm $site $old; Save-BvSite $tgt.File $site
            Write-BvLog WARN "replace existing: removed VM $($old.vmid) '$VmName' and its disks from $($tgt.Server)"
        }
        $free = Get-BvStorageFreeBytes $tgt.Dir $st
        if ($need -gt $free) { throw "storage '$Storage' has $([math]::Floor($free / 1MB)) MB free, '$VmName' needs $([math]::Ceiling($need / 1MB)) MB" }
        $win = Test-BvWindows $vm
        if ($vm.Snapshots -gt 0) { Write-BvLog WARN "'$VmName' has $($vm.Snapshots) snapshot(s): only the current disk state is copied" }

        # export: source disks -> <WorkDir>/<vm>/export/*.vmdk
        $work = Join-Path $(if ($WorkDir) { $WorkDir } else { Join-Path ([IO.Path]::GetTempPath()) 'bravevan-work' }) ($VmName -replace '[^\w.-]', '_')
        $exp = Join-Path $work 'export'
        New-Item -ItemType Directory -Path $exp -Force | Out-Null
        Write-BvLog STATUS "exporting $($disks.Count) disk(s) from $src"
        Write-BvLog EXPORTINFO "$exp`t$need`t$VmName"
        $local = @(for ($i = 0; $i -lt $disks.Count; $i++) {
            $to = Join-Path $exp "$i-$([IO.Path]::GetFileNameWithoutExtension($disks[$i].Name)).vmdk"
            Copy-BvBytes $disks[$i].Path $disks[$i].Offset $disks[$i].Length $to $null; $to })
        Write-BvLog INFO "exported $($disks.Count) disk(s) of '$VmName' ($need bytes) to $exp"
        Write-BvLog PROGRESS 5

        $ids = @($site.vms | ForEach-Object { [int]$_.vmid }); $id = 100; while ($ids -contains $id) { $id++ }   # lowest free VMID from 100
        $r.VmId = $id
        $stage = Join-Path $tgt.Dir ".incoming-$Node"
        $vols = @()
        for ($i = 0; $i -lt $local.Count; $i++) {
            $data = if ($i) { "`tdata" } else { '' }
            $leaf = "vm-$id-disk-$i.$fmt"; $conv = Join-Path $work $leaf; $staged = Join-Path $stage $leaf
            # "convert": the stand-in copies the bytes unchanged; writing $fmt is the real engine's qemu-img job
            Write-BvLog STATUS "converting disk $($i + 1)/$($local.Count) to $fmt"
            Copy-BvBytes $local[$i] 0 (Get-Item -LiteralPath $local[$i]).Length $conv { param($d, $t) Write-BvLog CONVERTINFO ([int][math]::Floor($d * 100 / $t)) }
            $len = (Get-Item -LiteralPath $conv).Length
            # upload into the node's staging folder, then the node copies it into the storage
            Write-BvLog STATUS "copying disk $($i + 1)/$($local.Count) to $Node"
            Write-BvLog COPYINFO "$staged`t$len`t$VmName$data"
            Copy-BvBytes $conv 0 $len $staged $null
            Write-BvLog COPYING ($len / 1GB).ToString('0.######', [Globalization.CultureInfo]::InvariantCulture)
            if (-not $i) { Write-BvLog PROGRESS 60 }
            $rel = "$Storage/images/$id/$leaf"
            $vol = if ($fmt -eq 'qcow2') { "${Storage}:$id/$leaf" } else { "${Storage}:vm-$id-disk-$i" }
            Write-BvLog INFO "importing into VM $id on ${Node}: $(if ($i) { 'data disk' } else { 'disk' }) $vol"
            Write-BvLog HOSTCOPY "$len`t$VmName$data"
            $final = Join-BvRel $tgt.Dir $rel; $made.Add($final)
            Copy-BvBytes $staged 0 $len $final { param($d, $t) Write-BvLog HOSTCOPYP "$d`t$t" }
            Remove-Item -LiteralPath $staged -Force
            $h = (Get-FileHash -LiteralPath $final -Algorithm SHA256).Hash
            if ($h -ne (Get-FileHash -LiteralPath $conv -Algorithm SHA256).Hash) { Write-BvLog ERROR "integrity check FAILED for $vol"; throw "integrity check failed for $vol" }
            Write-BvLog OK "integrity check passed: $vol (sha256 $($h.Substring(0, 16).ToLowerInvariant())..., $len bytes)"
            $vols += [pscustomobject]@{ slot = "$(if ($win) { 'sata' } else { 'scsi' })$i"; volid = $vol; file = $rel; bytes = $len }
            if (-not $i) { Write-BvLog PROGRESS 95 }
        }

        Write-BvLog STATUS "building VM $id on $Node"
        $cores = if ($CpuCount -gt 0) { $CpuCount } elseif ($vm.Cpu -gt 0) { $vm.Cpu } else { 1 }
        $memMB = if ($MemoryMB -gt 0) { $MemoryMB } elseif ($vm.MemoryMB -gt 0) { $vm.MemoryMB } else { 1024 }
        $r.Firmware = if ($vm.Firmware -match 'efi') { 'ovmf' } else { 'seabios' }
        $r.Controller = if ($win) { 'sata' } else { 'virtio-scsi-single' }
        $netCfg = @(for ($k = 0; $k -lt $nics.Count; $k++) {
            Write-BvLog INFO "net${k}: $($nics[$k].Net) -> $($nics[$k].Bridge)"; "$(if ($win) { 'e1000e' } else { 'virtio' }),bridge=$($nics[$k].Bridge)" })
        if ($win) { Write-BvLog INFO 'Windows guest: disks on SATA so it boots without the storage driver (STOP 0x7B otherwise)' }
        $rec = [pscustomobject]@{ vmid = $id; name = $VmName; node = $Node; status = 'stopped'; cores = $cores; memoryMB = $memMB
            ostype = $(if ($win) { 'win10' } elseif ($vm.Os) { 'l26' } else { 'other' }); bios = $r.Firmware; controller = $r.Controller
            disks = $vols; nets = $netCfg; source = "$src/$VmName" }
        Set-BvProp $site 'vms' @(@($site.vms) + $rec)
        Save-BvSite $tgt.File $site
        $built = $true
        $r.Disk = $vols[0].volid; $r.DataDisks = $vols.Count - 1
        Write-BvLog OK "VM $id '$VmName' built on $Node ($cores cores, $memMB MB, $($r.Firmware), $($r.Controller), $($vols.Count) disk(s), $($netCfg.Count) NIC(s))"
        Write-BvLog PROGRESS 98

        if ($StartAfter) {
            $freeMB = Get-BvNodeFreeMB $site $Node
            if ($memMB -le $freeMB) { $rec.status = $r.State = 'running'; Save-BvSite $tgt.File $site; Write-BvLog OK "VM $id started on $Node" }
            else { Write-BvLog WARN "VM $id not started: it needs $memMB MB, node $Node has $freeMB MB free" }
        }
        if ($QuarantineSource) { Set-BvQuarantine $VmName $true "migrated to $($tgt.Server) VM $id" }
        $r.Status = 'Migrated'
        Write-BvLog PROGRESS 100
        Write-BvLog OK "MIGRATED '$VmName' -> $($tgt.Server) VM $id on $Node ($Storage, $fmt, $($r.State))"
    } catch {
        if ($_.Exception -is [System.Management.Automation.PipelineStoppedException]) { throw }
        $r.Error = $_.Exception.Message; if (-not $built) { $r.VmId = 0 }
        Write-BvLog ERROR "'$VmName' failed: $($r.Error)"
    } finally {
        # no logging here: after a stop the pipeline takes no more output
        if (-not $built) { foreach ($f in $made) { Remove-Item -LiteralPath $f -Force -ErrorAction SilentlyContinue
                $p = Split-Path -Parent $f; if ((Test-Path -LiteralPath $p) -and -not (Get-ChildItem -LiteralPath $p -Force)) { Remove-Item -LiteralPath $p -Force } } }
        if ($stage -and (Test-Path -LiteralPath $stage)) {
            Get-ChildItem -LiteralPath $stage -Filter "vm-$($r.VmId)-disk-*" -File | Remove-Item -Force -ErrorAction SilentlyContinue
            if (-not (Get-ChildItem -LiteralPath $stage -Force)) { Remove-Item -LiteralPath $stage -Force -ErrorAction SilentlyContinue } }
        if ($work -and (Test-Path -LiteralPath $work)) { Remove-Item -LiteralPath $work -Recurse -Force -ErrorAction SilentlyContinue }
    }
    [pscustomobject]$r
}

function Invoke-BravevanRollbackPve {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$VmName, [int]$VmId, [switch]$UnquarantineSource, [string]$Node)
    $ErrorActionPreference = 'Stop'
    if ($VmId -gt 0) {
        $site = Get-BvTargetSite; $srv = $script:Target.Server
        $v = Find-BvItem $site.vms 'vmid' $VmId
        if (-not $v) { throw "VM $VmId does not exist on $srv" }
        if ($v.name -ne $VmName) { throw "VM $VmId on $srv is '$($v.name)', not '$VmName' - nothing removed" }
        if ($Node -and $v.node -ne $Node) { throw "VM $VmId is on node $($v.node), not $Node - nothing removed" }
        if ($v.status -eq 'running') { Write-BvLog OK "VM $VmId stopped on $($v.node)" }
        Remove-BvTargetVm $site $v; Save-BvSite $script:Target.File $site
        Write-BvLog OK "ROLLBACK: removed VM $VmId '$VmName' and $(@($v.disks).Count) disk(s) from $srv"
    } else { Write-BvLog OK "ROLLBACK: no VM was built for '$VmName' - nothing to remove on the target" }
    if ($UnquarantineSource) {
        if ($script:Source) { Set-BvQuarantine $VmName $false '' } else { Write-BvLog WARN "no source connected - '$VmName' left as it is on the source" } }
}

Export-ModuleMember -Function Invoke-BravevanConnect, Invoke-BravevanScanOffline, Connect-BravevanPveTarget, Invoke-BravevanMigrateVmPve, Invoke-BravevanRollbackPve
