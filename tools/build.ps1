#!/usr/bin/env pwsh
# Собирает выпуск ValvaVex (PowerShell 7, из любой папки):
#   1. публикует приложение ValvaVex (win-x64, зависит от .NET, Release);
#   2. вписывает SHA-256 его трёх файлов в Payload.cs (Sums, в порядке Payload.Names) и в SetupInfo;
#   3. публикует установщик ValvaVexSetup так же;
#   4. раскладывает папку выпуска: ValvaVex_Setup_v<версия>_by_<издатель>.exe, ValvaVexSetup.dll,
#      ValvaVexSetup.runtimeconfig.json и ValvaVex_files с тремя файлами приложения — и пакует её в zip.
# Суммы в исходниках после этого принадлежат этому выпуску.
param([string]$Out = "release")
$ErrorActionPreference = "Stop"
Set-Location (Split-Path -Parent $PSScriptRoot)

$setupSrc = "ValvaVexSetup/src/ValvaVexSetup.cs"
$payloadSrc = "ValvaVexSetup/src/Payload.cs"
$brand = Get-Content $setupSrc -Raw
$version = [regex]::Match($brand, 'const string Version = "([^"]+)"').Groups[1].Value
$publisher = [regex]::Match($brand, 'const string Publisher = "([^"]+)"').Groups[1].Value
$publish = Join-Path $Out "publish"
if (Test-Path $Out) { Remove-Item $Out -Recurse -Force }

dotnet publish ValvaVex/ValvaVex.csproj -c Release -r win-x64 --self-contained false -o "$publish/app"
if ($LASTEXITCODE) { throw "ValvaVex не опубликован" }

$names = "ValvaVex.dll", "ValvaVex.runtimeconfig.json", "ValvaVex.exe"
$sums = @($names | ForEach-Object { (Get-FileHash "$publish/app/$_" -Algorithm SHA256).Hash.ToLowerInvariant() })
$payload = Get-Content $payloadSrc -Raw
$lines = ($sums | ForEach-Object { "        `"$_`"" }) -join ",`n"
$payload = [regex]::Replace($payload, '(?s)(Sums =\s*\[\r?\n).*?(\r?\n\s*\];)', { param($m) $m.Groups[1].Value + $lines + $m.Groups[2].Value })
Set-Content $payloadSrc $payload -NoNewline
foreach ($pair in @(("AppDllSha256", $sums[0]), ("AppConfigSha256", $sums[1]), ("AppSha256", $sums[2]))) {
    $brand = [regex]::Replace($brand, "($($pair[0]) = "")[0-9a-fA-F]*("")", { param($m) $m.Groups[1].Value + $pair[1] + $m.Groups[2].Value })
}
Set-Content $setupSrc $brand -NoNewline

dotnet publish ValvaVexSetup/ValvaVexSetup.csproj -c Release -r win-x64 --self-contained false -o "$publish/setup"
if ($LASTEXITCODE) { throw "установщик не опубликован" }

$release = Join-Path $Out "ValvaVex_v$version"
New-Item -ItemType Directory -Force "$release/ValvaVex_files" | Out-Null
Copy-Item "$publish/setup/ValvaVexSetup.exe" "$release/ValvaVex_Setup_v${version}_by_$publisher.exe"
Copy-Item "$publish/setup/ValvaVexSetup.dll", "$publish/setup/ValvaVexSetup.runtimeconfig.json" $release
foreach ($n in $names) { Copy-Item "$publish/app/$n" "$release/ValvaVex_files" }
Compress-Archive -Path "$release/*" -DestinationPath "$Out/ValvaVex_v$version.zip" -Force
Write-Host "Выпуск: $release и $Out/ValvaVex_v$version.zip"
