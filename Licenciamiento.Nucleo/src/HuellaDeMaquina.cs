using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Licenciamiento.Nucleo;

/// <summary>Calcula la huella estable del servidor actual.</summary>
public static class HuellaDeMaquina
{
    /// <summary>
    /// Devuelve la huella base SHA-256 minúscula (64 caracteres); y una lista de señales leídas como MachineGuid o MachineName.
    /// </summary>
    public static (string Huella, IReadOnlyList<string> Señales) Calcular()
    {
        // Order matters: the GUID goes before the host, and changing order or prefixes changes the
        // hash and voids every issued license.
        var tomas = new List<string>(); // fragmentos estables que forman la huella
        var origen = new List<string>(); // cuenta qué fragmentos formaron la huella

        string? machineGuid = LeerMachineGuid();
        if (!string.IsNullOrWhiteSpace(machineGuid))
        {
            // The mg: and host: prefixes keep the fragments apart in the joined string.
            tomas.Add("mg:" + machineGuid);
            origen.Add("MachineGuid");
        }

        string host = Environment.MachineName;
        if (!string.IsNullOrWhiteSpace(host))
        {
            // The host is trimmed and lowercased so a case change in the machine name keeps the
            // same hash.
            tomas.Add("host:" + host.Trim().ToLowerInvariant());
            origen.Add("MachineName");
        }

        // No se detectó ningún fragmento: huella de ceros.
        if (tomas.Count == 0)
            return (new string('0', 64), origen);

        // For example "mg:<guid>|host:srv01" is hashed, giving 32 bytes, which become 64 lowercase
        // hex characters.
        string compuesto = string.Join("|", tomas);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(compuesto));
        return (Convert.ToHexString(hash).ToLowerInvariant(), origen);
    }

    /// <summary>
    /// Aplica bloques de 4 caracteres a la huella hexadecimal: 
    /// "a1b2c3d4e5f6... → A1B2-C3D4-E5F6...".
    /// </summary>
    public static string Formatear(string huella)
    {
        // Accepts hyphens or spaces already present, so formatting an already formatted value
        // gives the same result.
        string limpia = huella.Replace("-", "").Replace(" ", "");
        var sb = new StringBuilder();
        for (int i = 0; i < limpia.Length; i += 4)
        {
            if (i > 0) sb.Append('-');
            // The last block may be shorter than 4 characters when the length is not a multiple of
            // 4.
            sb.Append(limpia.AsSpan(i, Math.Min(4, limpia.Length - i)));
        }
        return sb.ToString().ToUpperInvariant();
    }

    // Vista de 64 bits del registro: HKLM\SOFTWARE\Microsoft\Cryptography, valor MachineGuid (REG_SZ)
    private static string? LeerMachineGuid()
    {
        // Off Windows only the host name feeds the hash.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The 64-bit view is forced so a 32-bit process reads the same value as a 64-bit one.
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            // Any registry error drops the GUID silently, which changes the hash for this machine.
            return null;
        }
    }
}
