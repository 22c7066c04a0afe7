# Builds a Release DriftSetup.exe with the browser's build packed inside it as "payload.zip".
# Usage: pwsh tools/build-installer.ps1 <folder of the browser's build, the one that holds the browser's executable>
param([Parameter(Mandatory = $true)][string]$BuildDir)
$ErrorActionPreference = 'Stop'
# MSBuild reads a relative PayloadDir from the project's folder, so the path is made absolute here.
$payload = (Resolve-Path $BuildDir).Path
dotnet build "$PSScriptRoot/../src/DriftSetup.csproj" -c Release "-p:PayloadDir=$payload"
if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
Write-Host "Installer: $(Resolve-Path "$PSScriptRoot/../src/bin/Release/net48/DriftSetup.exe")"
