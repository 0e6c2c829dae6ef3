# Stand-in for the package's install script: copies the package's app files into
# LocalApplicationData/Quaderen/app. It contacts no licence server.
param($Bron, $LicentieUrl)
$ErrorActionPreference = 'Stop'
try {
    $app = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'Quaderen/app'
    Write-Output "Kopieer app-bestanden naar $app"
    New-Item -ItemType Directory -Force -Path $app | Out-Null
    Copy-Item -Path (Join-Path $Bron 'app/*') -Destination $app -Recurse -Force
    Write-Output "Klaar."
} catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
