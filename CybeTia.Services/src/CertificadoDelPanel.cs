using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace CybeTia.Services;

/// <summary>
/// Certificado del panel web. No hay uno oficial que respaldar, y si el operador lo
/// confía queda <b>confiado</b>: por eso va con clave protegida por DPAPI de la máquina,
/// y si esa clave no se puede leer se regenera.
/// </summary>
public static class CertificadoDelPanel
{
    public const string ArchivoPfx = "certificado-panel.pfx";
    public const string ArchivoCer = "certificado-panel.cer";
    private const string ArchivoNombres = "certificado-panel.nombres";

    private static readonly TimeSpan Margen = TimeSpan.FromDays(30);

    /// <summary>
    /// Devuelve el certificado del panel, creándolo —o volviéndolo a crear— si hace falta.
    /// <paramref name="nombres"/> son las direcciones por las que alguien puede llegar al
    /// panel; si el conjunto cambia se emite uno nuevo.
    /// </summary>
    public static X509Certificate2 ObtenerOCrear(
        string carpeta,
        IReadOnlyCollection<string>? nombres = null,
        TimeProvider? reloj = null)
    {
        var ahora = (reloj ?? TimeProvider.System).GetUtcNow();
        // Names are lowercased, deduplicated and sorted so the comparison with the saved list
        // doesn't depend on case or order.
        var esperados = (nombres ?? NombresDeEsteEquipo())
            .Select(n => n.ToLowerInvariant()).Distinct().Order().ToArray();

        var pfx = Path.Combine(carpeta, ArchivoPfx);
        var archivoDeNombres = Path.Combine(carpeta, ArchivoNombres);

        // The certificate is reused only when both files exist; a missing names file forces a new
        // one even if the PFX is fine.
        if (File.Exists(pfx) && File.Exists(archivoDeNombres))
        {
            var guardados = File.ReadAllText(archivoDeNombres).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim());
            // Any added, removed or reordered name makes the sequences differ, so a new
            // certificate is issued with the current set.
            if (guardados.SequenceEqual(esperados))
            {
                try
                {
                    var reutilizable = Cargar(File.ReadAllBytes(pfx));
                    // A certificate is replaced 30 days before it expires, not on the day; one
                    // that ends in 20 days is regenerated now.
                    if (reutilizable.NotAfter.ToUniversalTime() > ahora.UtcDateTime + Margen)
                        return reutilizable;
                    // Disposed here because the expired copy is never returned and would otherwise
                    // keep its key handle.
                    reutilizable.Dispose();
                }
                catch (CryptographicException)
                {
                    // Clave ilegible: se emite uno nuevo y se sobreescribe abajo.
                }
            }
        }

        // Reached on first run, name change, nearness to expiry or an unreadable key; every file
        // below is overwritten.
        var flamante = Crear(esperados, ahora);
        // The PFX is restricted while still empty, so the key is never in a file that the folder's
        // inherited permissions let others read.
        File.WriteAllBytes(pfx, []);
        RestringirAAdministradores(pfx);
        File.WriteAllBytes(pfx, flamante.Export(X509ContentType.Pfx));
        File.WriteAllBytes(Path.Combine(carpeta, ArchivoCer), flamante.Export(X509ContentType.Cert));
        File.WriteAllText(archivoDeNombres, string.Join('\n', esperados));

        // Reloaded from the written bytes so the returned key goes through the same MachineKeySet
        // path as a reused one.
        return Cargar(File.ReadAllBytes(pfx));
    }

    public static IReadOnlyCollection<string> NombresDeEsteEquipo()
    {
        // Loopback in both families and the bare machine name are always included, even when DNS
        // and the NICs fail.
        var nombres = new List<string> { "localhost", Environment.MachineName, "127.0.0.1", "::1" };

        try
        {
            var dns = Dns.GetHostEntry(Environment.MachineName).HostName;
            if (!string.IsNullOrWhiteSpace(dns)) nombres.Add(dns);
        }
        catch (Exception)
        {
            // Sin nombre de dominio no se puede añadir: el certificado habla de esta máquina.
        }

        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(n => n.OperationalStatus == OperationalStatus.Up))
            {
                // Only IPv4 addresses from active interfaces are added; IPv6 link addresses stay
                // out of the certificate.
                nombres.AddRange(nic.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString()));
            }
        }
        catch (Exception)
        {
            // Las direcciones son opcionales: se navega por localhost si no hay nada mejor.
        }

        return nombres;
    }

    private static X509Certificate2 Crear(IEnumerable<string> nombres, DateTimeOffset ahora)
    {
        using var clave = RSA.Create(2048);
        var peticion = new CertificateRequest(
            "CN=CybeTia", clave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // Not a CA and marked critical, so the certificate can't be used to sign others.
        peticion.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        peticion.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        peticion.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false)); // server auth

        var san = new SubjectAlternativeNameBuilder();
        foreach (var nombre in nombres)
        {
            // IP literals go into the SAN as IP entries; a browser doesn't match an IP against a
            // DNS entry.
            if (IPAddress.TryParse(nombre, out var ip)) san.AddIpAddress(ip);
            else san.AddDnsName(nombre);
        }
        peticion.CertificateExtensions.Add(san.Build());

        // Valid from one day back to tolerate clocks running slightly behind, and for five years.
        using var efimero = peticion.CreateSelfSigned(ahora.AddDays(-1), ahora.AddYears(5));
        // Re-absorbido para que la clave quede almacenada exportable y se pueda guardar.
        return new X509Certificate2(efimero.Export(X509ContentType.Pfx), (string?)null,
            X509KeyStorageFlags.Exportable);
    }

    private static X509Certificate2 Cargar(byte[] pfx)
    {
        try
        {
            // MachineKeySet: la clave no se la puede llevar el usuario. En Linux no hay DPAPI,
            // y la ruta de Windows —el único destino real— queda restringida aparte.
            return new X509Certificate2(pfx, (string?)null, X509KeyStorageFlags.MachineKeySet);
        }
        catch (CryptographicException) when (!OperatingSystem.IsWindows())
        {
            // Only outside Windows: the key lives in memory and no machine store is needed.
            return new X509Certificate2(pfx, (string?)null, X509KeyStorageFlags.EphemeralKeySet);
        }
    }

    private static void RestringirAAdministradores(string ruta)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var info = new FileInfo(ruta);
            var acl = info.GetAccessControl();

            // Protecting the ACL cuts inheritance; the explicit rules are removed next so only the
            // three accounts below remain.
            acl.SetAccessRuleProtection(true, false); // sin heredar del directorio

            foreach (var regla in acl.GetAccessRules(true, false, typeof(SecurityIdentifier))
                         .Cast<FileSystemAccessRule>())
                acl.RemoveAccessRule(regla);

            foreach (var sid in new[] {
                         new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                         new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                         WindowsIdentity.GetCurrent().User!,
                     })
                acl.AddAccessRule(new FileSystemAccessRule(
                    sid, FileSystemRights.FullControl, AccessControlType.Allow));

            info.SetAccessControl(acl);
        }
        catch (Exception)
        {
            // Una ACL que no se pudo fijar deja, como mucho, la herencia del directorio.
        }
    }
}
