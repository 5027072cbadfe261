namespace CybeTia.Instalador.Ui;

/// <summary>
/// Dibuja un código QR: módulos oscuros sobre blanco, a la mayor escala entera que entra en el control
/// (módulos nítidos, que un celular lee sin problema), centrado. La zona de silencio de 4 módulos viene en
/// la matriz (SolicitudDeLicencia.MatrizQr); lo que sobra alrededor también queda blanco.
/// </summary>
internal sealed class ControlQr : Control
{
    private bool[,]? _matriz;

    public ControlQr()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.White;
    }

    /// <summary>Módulos del código, [fila, columna]; true es oscuro. Null deja el control en blanco.</summary>
    public bool[,]? Matriz
    {
        get => _matriz;
        set
        {
            _matriz = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Color.White);
        if (_matriz is null)
        {
            return;
        }

        var filas = _matriz.GetLength(0);
        var columnas = _matriz.GetLength(1);
        var modulo = Math.Max(1, Math.Min(Width / columnas, Height / filas));
        // Centrado: lo que sobra de la división entera queda repartido a los dos lados.
        var x0 = (Width - columnas * modulo) / 2;
        var y0 = (Height - filas * modulo) / 2;
        for (var f = 0; f < filas; f++)
        {
            for (var c = 0; c < columnas; c++)
            {
                if (_matriz[f, c])
                {
                    e.Graphics.FillRectangle(Brushes.Black, x0 + c * modulo, y0 + f * modulo, modulo, modulo);
                }
            }
        }
    }
}
