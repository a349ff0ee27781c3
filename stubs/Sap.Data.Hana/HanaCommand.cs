// Substituto (stand-in) do Sap.Data.Hana: não é o provedor da SAP. Ver README, "Serviços externos e substitutos".
namespace Sap.Data.Hana;

/// <summary>
/// Comando; só é criado a partir de uma conexão, que nunca abre.
/// </summary>
public class HanaCommand : IDisposable
{
    public string CommandText { get; set; } = string.Empty;
    public int CommandTimeout { get; set; }

    public HanaDataReader ExecuteReader() => throw new HanaException("Nenhum servidor SAP HANA é alcançável por este substituto do driver (stubs/Sap.Data.Hana).");

    public void Dispose()
    {
    }
}
