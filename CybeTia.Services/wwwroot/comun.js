// Del panel (index.html; login.html no lo carga: sin sesión el servicio no lo entrega). Toda peticion lleva el
// encabezado X-HZB (sin el, el servicio rechaza un POST) y un error devuelve el texto que manda el servicio: {"error": ...}
// o el motivo en texto plano.
async function pedir(url, cuerpo) {
  const op = { headers: { 'X-HZB': '1' }, credentials: 'same-origin' };
  if (cuerpo !== undefined) {
    op.method = 'POST';
    if (cuerpo !== null) { op.headers['Content-Type'] = 'application/json'; op.body = JSON.stringify(cuerpo); }
  }
  const r = await fetch(url, op);
  const texto = await r.text();
  let datos = null;
  try { datos = texto ? JSON.parse(texto) : null; } catch { }
  if (!r.ok) {
    const e = new Error((datos && (datos.error || datos.detail || datos.title)) || texto || ('Error ' + r.status + ' del servicio'));
    e.estado = r.status;
    throw e;
  }
  return datos;
}
