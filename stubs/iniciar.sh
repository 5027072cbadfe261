#!/usr/bin/env bash
# Corre el puente en este equipo contra los stand-ins: publica el stand-in de XProtect (Management Server + Event
# Server), el de las camaras SUNAPI, el servicio CybeTia y, junto a el, el stand-in de MipHelper.exe; arranca los
# stand-ins con sus datos y despues el servicio con appsettings.Stubs.json (DOTNET_ENVIRONMENT=Stubs).
# Uso: stubs/iniciar.sh [argumentos del servicio]   carpeta de la corrida: $DESTINO (por defecto /tmp/cybetia-stubs)
# Sin una licencia del fabricante para la huella de este equipo el servicio sale con 78: es lo correcto.
set -euo pipefail
raiz="$(cd "$(dirname "$0")/.." && pwd)"
destino="${DESTINO:-/tmp/cybetia-stubs}"
mkdir -p "$destino"
dotnet publish "$raiz/stubs/XProtect" -o "$destino/xprotect" -nologo -v q
dotnet publish "$raiz/stubs/Camara" -o "$destino/camara" -nologo -v q
dotnet publish "$raiz/CybeTia.Services/CybeTia.csproj" -o "$destino/servicio" -nologo -v q
dotnet publish "$raiz/stubs/MipHelper" -o "$destino/servicio/MipHelper" -nologo -v q
cp "$raiz/stubs/appsettings.Stubs.json" "$destino/servicio/"
# Los datos se copian una sola vez: los tipos de evento creados quedan para la corrida siguiente.
[ -e "$destino/xprotect.json" ] || cp "$raiz/stubs/XProtect/xprotect.json" "$destino/"
[ -e "$destino/camaras.json" ] || cp "$raiz/stubs/Camara/camaras.json" "$destino/"

cd "$destino"
dotnet xprotect/XProtect.dll xprotect.json > xprotect.log 2>&1 &
dotnet camara/Camara.dll camaras.json > camaras.log 2>&1 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
camaras=$(grep -c '"ip"' camaras.json)
for _ in $(seq 50); do grep -q "Event Server en" xprotect.log && [ "$(grep -c '^Camara ' camaras.log)" -ge "$camaras" ] && break; sleep 0.2; done
echo "Stand-ins en marcha: $destino/xprotect.log (eventos recibidos), $destino/camaras.log"
cd servicio
DOTNET_ENVIRONMENT=Stubs ./CybeTia "$@"
