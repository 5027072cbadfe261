using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace CybeTia.Services;

/// <summary>
/// Copia de seguridad de las asignaciones del puente en SQL Server:
/// el mapeo-slots.json sigue siendo la fuente de verdad, y el mismo contenido se guarda en la
/// tabla <c>AsignacionesDeSlot</c> de la base <c>CybeTia</c>. Si
/// al arrancar no hay fichero local pero SI hay tabla, se rehidrata el
/// fichero (recuperacion ante disco destruido). Todo es best-effort: con
/// <c>Habilitado=false</c> o ante cualquier fallo SQL el fichero local no
/// se toca, y un corte de red durante una escritura de SQL jamas aborta
/// la del fichero.
/// </summary>
public sealed class RespaldoSql
{
    /// <summary>
    /// Fixed database name; the SQL text below repeats it literally, so a rename must change both.
    /// </summary>
    private const string BaseDeDatos = "CybeTia";
    private readonly ILogger<RespaldoSql> _log;
    private readonly OpcionesRespaldoSql _cfg;
    /// <summary>
    /// Once true, later calls skip every schema check for the life of this instance.
    /// </summary>
    private bool _esquemaListo;
    /// <summary>
    /// Set on the first schema failure and never cleared, so a failed setup is not retried until
    /// the instance is rebuilt.
    /// </summary>
    private bool _inhabilitado;

    public RespaldoSql(IOptions<OpcionesRespaldoSql> opciones, ILogger<RespaldoSql> log)
    {
        _log = log;
        _cfg = opciones.Value;
    }

    /// <summary>
    /// Keeps only the first line of the message so the warning stays on one log line; the full
    /// exception goes to the debug log.
    /// </summary>
    private static string Motivo(Exception ex) =>
        ex.Message.Split('\n', StringSplitOptions.None)[0].Trim();

    /// <summary>
    /// The database name is appended directly, so ServidorYAuth must already end with ';' or the
    /// two keys run together.
    /// </summary>
    private string ConexionA(string baseDeDatos) =>
        _cfg.ServidorYAuth + "Database=" + baseDeDatos + ";";

    /// <summary>
    /// Crea la base (con una conexion aparte a 'master') y la tabla si
    /// faltan. Los errores quedan capturados dentro: asi el try/catch
    /// exterior solo cubre las lecturas y escrituras de datos.
    /// </summary>
    private async Task<bool> AsegurarEsquemaAsync(CancellationToken ct)
    {
        // Checked before the enabled flags, so a schema that was set up once keeps being used
        // without new checks.
        if (_esquemaListo)
        {
            return true;
        }
        if (!_cfg.Habilitado || _inhabilitado)
        {
            return false;
        }
        try
        {
            await using (var master = new SqlConnection(ConexionA("master")))
            {
                await master.OpenAsync(ct);
                await using (var crearBd = master.CreateCommand())
                {
                    crearBd.CommandText =
                        "IF NOT EXISTS (SELECT 1 FROM sys.databases WHERE name = 'CybeTia') " +
                        "CREATE DATABASE [CybeTia];";
                    await crearBd.ExecuteNonQueryAsync(ct);
                }
                // Las bases recien creadas nacen en recovery FULL, lo que
                // obliga a backup de log; el "modelo simple" abarata las
                // escrituras de un respaldo que se hace COMPLETO entero.
                // Best-effort: si no se puede (permisos reducidos), se
                // sigue con la recuperacion que tenga la base.
                try
                {
                    await using var simple = master.CreateCommand();
                    // 3 is the value sys.databases reports for the SIMPLE model, so the ALTER only
                    // runs when the model differs.
                    simple.CommandText =
                        "IF (SELECT recovery_model FROM sys.databases WHERE name = 'CybeTia') <> 3 " +
                        "ALTER DATABASE [CybeTia] SET RECOVERY SIMPLE;";
                    await simple.ExecuteNonQueryAsync(ct);
                }
                catch (Exception exModelo)
                {
                    // Best-effort: un fallo al marcar modelo simple se registra
                    // en debug y se sigue con la recuperacion que tenga la base.
                    _log.LogDebug(exModelo, "No se pudo fijar el modo de recuperacion SIMPLE del respaldo SQL");
                }
                // A second connection is needed because the table must be created inside the new
                // database, not in master.
                await using (var db = new SqlConnection(ConexionA(BaseDeDatos)))
                {
                    await db.OpenAsync(ct);
                    await using var tabla = db.CreateCommand();
                    // CREATE TABLE guardado por sys.tables y la columna nueva
                    // por COL_LENGTH: asi una instalacion anterior
                    // (tabla vieja, sin Grupo) se actualiza de arrastre.
                    tabla.CommandText =
                        "IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'AsignacionesDeSlot')\n" +
                        "CREATE TABLE AsignacionesDeSlot (\n" +
                        "    CamaraId nvarchar(64) NOT NULL,\n" +
                        "    Espacio nvarchar(16) NOT NULL,\n" +
                        "    IndiceEnCamara int NOT NULL,\n" +
                        "    Slot int NOT NULL,\n" +
                        "    NombreAmigable nvarchar(200) NULL,\n" +
                        "    Habilitada bit NOT NULL,\n" +
                        "    VistaEnLaCamara bit NOT NULL,\n" +
                        "    Asignada datetime2 NOT NULL,\n" +
                        "    Grupo int NULL,\n" +
                        "    CONSTRAINT PK_AsignacionesDeSlot PRIMARY KEY (CamaraId, Espacio, IndiceEnCamara)\n" +
                        ");\n" +
                        "IF COL_LENGTH('AsignacionesDeSlot', 'Grupo') IS NULL\n" +
                        "    ALTER TABLE AsignacionesDeSlot ADD Grupo int NULL;";
                    await tabla.ExecuteNonQueryAsync(ct);
                    // Set only after the table statement succeeds; any exception above leaves it
                    // false and goes to the catch, which disables the copy.
                    _esquemaListo = true;
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            _inhabilitado = true;
            _log.LogWarning("Respaldo SQL no disponible ({Motivo}). Se sigue trabajando solo con mapeo-slots.json.",
                Motivo(ex));
            _log.LogDebug(ex, "Detalle del respaldo SQL");
            return false;
        }
    }

    public async Task GuardarAsync(IReadOnlyList<AsignacionDeSlot> asignaciones, CancellationToken ct = default)
    {
        // When disabled or the schema is unavailable, nothing is written and the caller is not
        // told.
        if (!await AsegurarEsquemaAsync(ct))
        {
            return;
        }
        try
        {
            await using var db = new SqlConnection(ConexionA(BaseDeDatos));
            await db.OpenAsync(ct);
            await using var tx = await db.BeginTransactionAsync(ct);
            // The cast is needed because SqlCommand.Transaction takes a SqlTransaction, not the
            // generic DbTransaction.
            var tran = (SqlTransaction)tx;
            // Replica completa de la foto: borrado total y reinsercion en
            // la misma transaccion (atomica: o queda la foto entera o la
            // anterior intacta).
            await using (var del = db.CreateCommand())
            {
                // Every command on this connection must be enlisted in the open transaction, or
                // SQL Server rejects it.
                del.Transaction = tran;
                del.CommandText = "DELETE FROM AsignacionesDeSlot;";
                await del.ExecuteNonQueryAsync(ct);
            }
            // An empty list still commits the DELETE, leaving the table empty. A duplicate
            // (CamaraId, Espacio, IndiceEnCamara) breaks the primary key; the exception skips the
            // commit and the old copy stays.
            foreach (var asg in asignaciones)
            {
                await using var ins = db.CreateCommand();
                ins.Transaction = tran;
                ins.CommandText =
                    "INSERT INTO AsignacionesDeSlot\n" +
                    "    (CamaraId, Espacio, IndiceEnCamara, Slot, NombreAmigable, Habilitada, VistaEnLaCamara, Asignada, Grupo)\n" +
                    "VALUES (@CamaraId, @Espacio, @IndiceEnCamara, @Slot, @NombreAmigable, @Habilitada, @VistaEnLaCamara, @Asignada, @Grupo);";
                ins.Parameters.AddWithValue("@CamaraId", asg.CamaraId);
                // Stored as the enum member name; CargarAsync parses it back by name, so renaming
                // a member makes old rows unreadable.
                ins.Parameters.AddWithValue("@Espacio", asg.Espacio.ToString());
                ins.Parameters.AddWithValue("@IndiceEnCamara", asg.IndiceEnCamara);
                ins.Parameters.AddWithValue("@Slot", asg.Slot);
                ins.Parameters.AddWithValue("@NombreAmigable", (object?)asg.NombreAmigable ?? DBNull.Value);
                ins.Parameters.AddWithValue("@Habilitada", asg.Habilitada);
                ins.Parameters.AddWithValue("@VistaEnLaCamara", asg.VistaEnLaCamara);
                // Saved as UTC without offset: 10:00+02:00 is stored as 08:00 and read back as
                // 08:00+00:00, the same instant.
                ins.Parameters.AddWithValue("@Asignada", asg.Asignada.UtcDateTime);
                ins.Parameters.AddWithValue("@Grupo", (object?)asg.Grupo ?? DBNull.Value);
                await ins.ExecuteNonQueryAsync(ct);
            }
            // Cancellation or any failure before this line leaves the transaction uncommitted, so
            // disposing it rolls the delete and inserts back.
            await tx.CommitAsync(ct);
            _log.LogDebug("Respaldo SQL actualizado: {N} asignaciones", asignaciones.Count);
        }
        catch (Exception ex)
        {
            _log.LogWarning("Fallo al escribir el respaldo SQL ({Motivo}).", Motivo(ex));
            _log.LogDebug(ex, "Detalle del respaldo SQL");
        }
    }

    public async Task<List<AsignacionDeSlot>?> CargarAsync(CancellationToken ct = default)
    {
        // Null here means the copy is unavailable, which differs from an empty list meaning the
        // table exists but has no rows.
        if (!await AsegurarEsquemaAsync(ct))
        {
            return null;
        }
        try
        {
            await using var db = new SqlConnection(ConexionA(BaseDeDatos));
            await db.OpenAsync(ct);
            await using var cmd = db.CreateCommand();
            cmd.CommandText =
                "SELECT CamaraId, Espacio, IndiceEnCamara, Slot, NombreAmigable, Habilitada, VistaEnLaCamara, Asignada, Grupo\n" +
                "FROM AsignacionesDeSlot;";
            var resultado = new List<AsignacionDeSlot>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                resultado.Add(new AsignacionDeSlot
                {
                    CamaraId = reader.GetString(0),
                    Espacio = Enum.Parse<CybeTia.Models.EspacioDeIndices>(reader.GetString(1)),
                    IndiceEnCamara = reader.GetInt32(2),
                    Slot = reader.GetInt32(3),
                    NombreAmigable = reader.IsDBNull(4) ? null : reader.GetString(4),
                    Habilitada = reader.GetBoolean(5),
                    VistaEnLaCamara = reader.GetBoolean(6),
                    Asignada = new DateTimeOffset(reader.GetDateTime(7), TimeSpan.Zero),
                    Grupo = reader.IsDBNull(8) ? null : reader.GetInt32(8),
                });
            }
            return resultado;
        }
        catch (Exception ex)
        {
            _log.LogWarning("Fallo al leer el respaldo SQL ({Motivo}).", Motivo(ex));
            _log.LogDebug(ex, "Detalle del respaldo SQL");
            // Read failures do not set _inhabilitado, so the next call tries again.
            return null;
        }
    }
}
