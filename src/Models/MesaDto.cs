/*
 * Defines the JSON shapes exchanged with the backend for tables: the table record with layout
 * defaults, a batch of positions for saving the floor layout, requests that list or rename areas,
 * and requests for table transfer and waiter calls. The two request classes can read the same
 * value from a snake_case key or from a plain property, and their getters pick one of them.
 */
#nullable disable
using System.Collections.Generic;
using System.Text.Json.Serialization;



namespace Vellaza.PDVServer.Models;



/// <summary>

/// Item de mesa retornado pelo backend.

/// </summary>

public record MesaDto(

    [property: JsonPropertyName("id")]           string Id,

    [property: JsonPropertyName("numero")]       string Numero,

    [property: JsonPropertyName("nome")]         string Nome,

    [property: JsonPropertyName("capacidade")]   int Capacidade,

    [property: JsonPropertyName("ambiente")]     string Ambiente = "Salão Principal",

    [property: JsonPropertyName("status")]       string Status = "LIVRE",

    [property: JsonPropertyName("pos_x")]        double PosX = 10,

    [property: JsonPropertyName("pos_y")]        double PosY = 10,

    [property: JsonPropertyName("formato")]      string Formato = "quadrada",

    [property: JsonPropertyName("largura")]      int Largura = 80,

    [property: JsonPropertyName("altura")]       int Altura = 80,

    [property: JsonPropertyName("comanda_ativa")] ComandaDto ComandaAtiva = null,

    [property: JsonPropertyName("chamando_garcom")] bool ChamandoGarcom = false,

    [property: JsonPropertyName("atendido_por")] string AtendidoPor = null,

    [property: JsonPropertyName("atendido_em")]  string AtendidoEm = null
);



/// <summary>
/// Holds one table's new coordinates, keyed by table id, in the same pos_x/pos_y units as MesaDto.
/// </summary>
public record MesaPosicaoUpdateDto(
    [property: JsonPropertyName("mesa_id")] string MesaId,
    [property: JsonPropertyName("pos_x")] double PosX,
    [property: JsonPropertyName("pos_y")] double PosY
);

/// <summary>
/// Sends all moved tables in one request as a list of position updates.
/// </summary>
public record SalvarLayoutMesasRequest(
    [property: JsonPropertyName("posicoes")] List<MesaPosicaoUpdateDto> Posicoes
);

public record SalvarAmbientesRequest(
    [property: JsonPropertyName("ambientes")] List<string> Ambientes
);

/// <summary>
/// Names the area by its current name, because MesaDto stores an area only as a string.
/// </summary>
public record RenomearAmbienteRequest(
    [property: JsonPropertyName("nome_antigo")] string NomeAntigo,
    [property: JsonPropertyName("novo_nome")]   string NovoNome
);

public class TransferirMesaRequest
{
    /// <summary>
    /// Both this property and NovaMesaId carry the target table, so payloads using either key bind.
    /// </summary>
    [JsonPropertyName("nova_mesa_id")]  public string? NovaMesaIdSnake { get; set; }
    public string? NovaMesaId   { get; set; }
    public string? Motivo       { get; set; }
    public string? Operador     { get; set; }

    /// <summary>
    /// The plain property wins unless it is null or whitespace; then the snake value is used, or ""
    /// if that is null too. For example, NovaMesaId "  " with nova_mesa_id "12" gives "12".
    /// </summary>
    public string ObterNovaMesaId() => string.IsNullOrWhiteSpace(NovaMesaId) ? (NovaMesaIdSnake ?? "") : NovaMesaId;
    public string? ObterMotivo()    => Motivo;
    public string? ObterOperador()  => Operador;
}

public class ChamadaGarcomRequest
{
    [JsonPropertyName("mesa_id")]       public string?  MesaIdSnake    { get; set; }
    public string?  MesaId         { get; set; }
    public string?  Pulseira       { get; set; }
    public bool?    Cancelar       { get; set; }
    [JsonPropertyName("atendido_por")]  public string?  AtendidoPorSnake { get; set; }
    public string?  AtendidoPor    { get; set; }

    /// <summary>
    /// Same choice as ObterNovaMesaId, but with no "" fallback, so the result can be null.
    /// </summary>
    public string? ObterMesaId()     => string.IsNullOrWhiteSpace(MesaId) ? MesaIdSnake : MesaId;
    public string? ObterPulseira()   => Pulseira;
    public bool?   ObterCancelar()   => Cancelar;
    /// <summary>
    /// Same rule for the attendant name: the plain property wins when not blank.
    /// </summary>
    public string? ObterAtendidoPor() => string.IsNullOrWhiteSpace(AtendidoPor) ? AtendidoPorSnake : AtendidoPor;
}
