# Stand-in for the Windows VpnClient cmdlets that QuareTia's scripts call. Each connection is a JSON file in the
# phonebook folder $env:OU_PHONEBOOK (default: stubs/.phonebook); rasdial.exe marks one connected with NAME.connected.
$book = if ($env:OU_PHONEBOOK) { $env:OU_PHONEBOOK } else { Join-Path $PSScriptRoot '../../../.phonebook' }
function Entry($name, $kind = 'json') { Join-Path $book ($name + '.' + $kind) }

function Get-VpnConnection {
  [CmdletBinding()] param([string]$Name, [switch]$AllUserConnection)
  if (-not (Test-Path -LiteralPath (Entry $Name))) { Write-Error "VPN connection $Name cannot be found."; return }
  $connection = Get-Content -LiteralPath (Entry $Name) -Raw | ConvertFrom-Json
  $status = if (Test-Path -LiteralPath (Entry $Name 'connected')) { 'Connected' } else { 'Disconnected' }
  $connection | Add-Member -PassThru ConnectionStatus $status
}

function Add-VpnConnection {
  [CmdletBinding()] param([string]$Name, [string]$ServerAddress, [string]$TunnelType, [string]$AuthenticationMethod,
    [Security.Cryptography.X509Certificates.X509Certificate2]$MachineCertificateIssuerFilter, [string]$EncryptionLevel,
    [switch]$SplitTunneling, [switch]$RememberCredential, [switch]$AllUserConnection, [switch]$Force)
  if (Test-Path -LiteralPath (Entry $Name)) { throw "VPN connection $Name already exists." }
  New-Item -ItemType Directory -Force $book | Out-Null
  [ordered]@{ Name = $Name; ServerAddress = $ServerAddress; TunnelType = $TunnelType; AuthenticationMethod = $AuthenticationMethod
    MachineCertificateIssuerFilter = $MachineCertificateIssuerFilter.Thumbprint; EncryptionLevel = $EncryptionLevel
    SplitTunneling = [bool]$SplitTunneling; RememberCredential = [bool]$RememberCredential } | ConvertTo-Json | Set-Content -LiteralPath (Entry $Name)
}

function Set-VpnConnectionIPsecConfiguration {
  [CmdletBinding()] param([string]$ConnectionName, [string]$AuthenticationTransformConstants, [string]$CipherTransformConstants,
    [string]$EncryptionMethod, [string]$IntegrityCheckMethod, [string]$DHGroup, [string]$PfsGroup, [switch]$AllUserConnection, [switch]$Force)
  $connection = Get-Content -LiteralPath (Entry $ConnectionName) -Raw -ErrorAction Stop | ConvertFrom-Json
  $ipsec = [ordered]@{}
  foreach ($setting in 'AuthenticationTransformConstants', 'CipherTransformConstants', 'EncryptionMethod', 'IntegrityCheckMethod', 'DHGroup', 'PfsGroup') { $ipsec[$setting] = $PSBoundParameters[$setting] }
  $connection | Add-Member -Force IPsec $ipsec
  $connection | ConvertTo-Json | Set-Content -LiteralPath (Entry $ConnectionName)
}

function Remove-VpnConnection {
  [CmdletBinding()] param([Parameter(ValueFromPipelineByPropertyName)][string]$Name, [switch]$AllUserConnection, [switch]$Force)
  process { Remove-Item -LiteralPath (Entry $Name), (Entry $Name 'connected') -ErrorAction SilentlyContinue }
}
