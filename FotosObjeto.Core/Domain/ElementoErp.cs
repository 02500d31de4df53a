using System.Text.Json.Serialization;

namespace FotosObjeto.Core.Domain;

/// <summary>
/// Elemento del ERP al que se puede vincular una foto/documento
/// (artículo, cliente, forma de cotización, etc.).
/// </summary>
public sealed record ElementoErp(string Tabla, int Folio, string Descripcion);
