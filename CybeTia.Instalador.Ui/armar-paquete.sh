#!/bin/sh
# Arma paquete/ (Producto.CarpetaDelPaquete) junto al ejecutable del instalador: el servicio publicado con su
# appsettings.json y wwwroot, y MipHelper/MipHelper.exe (aquí el stand-in de stubs/MipHelper, que hace de sidecar MIP).
# Uso: CybeTia.Instalador.Ui/armar-paquete.sh [carpeta del ejecutable del instalador]   (por defecto bin/Debug/net48)
set -eu
raiz=$(cd "$(dirname "$0")/.." && pwd)
paquete=${1:-$raiz/CybeTia.Instalador.Ui/bin/Debug/net48}/paquete
rm -rf "$paquete"
dotnet publish "$raiz/CybeTia.Services/CybeTia.csproj" -c Release -o "$paquete"
# La instalación copia y registra CybeTia.exe; fuera de Windows el apphost publicado se llama CybeTia.
[ -f "$paquete/CybeTia.exe" ] || cp "$paquete/CybeTia" "$paquete/CybeTia.exe"
dotnet publish "$raiz/stubs/MipHelper/MipHelper.csproj" -c Release -o "$paquete/MipHelper"
echo "Paquete listo en $paquete"
