namespace CybeTia.Services;

/// <summary>
/// Ritmo para hablar con las camaras: un cupo de conexiones simultaneas y una separacion
/// minima entre una salida y la siguiente.
/// </summary>
public sealed class PuertaDeConexion
{
    private readonly TimeSpan _separacion;
    private readonly SemaphoreSlim _cupo;
    private readonly object _candado = new();
    private DateTimeOffset _proximaSalida;

    public PuertaDeConexion(int simultaneas, TimeSpan separacion)
    {
        _separacion = separacion;
        // A count of zero or less would make a semaphore that never lets anyone in, so the quota
        // is at least 1.
        _cupo = new SemaphoreSlim(Math.Max(1, simultaneas));
        _proximaSalida = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Deja entrar a la carrera cuando le toca. Devolver el <see cref="IDisposable"/> es parte
    /// del contrato: soltarlo libera el turno, y un <c>using</c> garantiza que se suelta
    /// aunque la lectura reviente. Cancelable mientras espera, asi que parar el servicio no
    /// queda atascado detras de una fila.
    /// </summary>
    public async Task<IDisposable> EntrarAsync(CancellationToken ct)
    {
        await _cupo.WaitAsync(ct);
        try
        {
            TimeSpan espera;
            lock (_candado)
            {
                var ahora = DateTimeOffset.UtcNow;
                // The slot is reserved under the lock before waiting: with a 200 ms gap, three
                // callers arriving at once wait 0, 200 and 400 ms.
                var turno = _proximaSalida > ahora ? _proximaSalida : ahora;
                _proximaSalida = turno + _separacion;
                espera = turno - ahora;
            }
            if (espera > TimeSpan.Zero) await Task.Delay(espera, ct);
        }
        catch
        {
            _cupo.Release();
            throw;
        }
        return new Liberador(_cupo);
    }

    private sealed class Liberador : IDisposable
    {
        private readonly SemaphoreSlim _cupo;
        private int _liberado;

        public Liberador(SemaphoreSlim cupo) => _cupo = cupo;

        public void Dispose()
        {
            // Release runs at most once even if Dispose is called twice or from several threads,
            // so the semaphore count never goes above its limit.
            if (Interlocked.Exchange(ref _liberado, 1) == 0) _cupo.Release();
        }
    }
}
