// Substituto (stand-in) do Sap.Data.Hana: não é o provedor da SAP. Ver README, "Serviços externos e substitutos".
namespace Sap.Data.Hana;

/// <summary>
/// Conexão que nunca abre: não há servidor SAP HANA alcançável por este substituto.
/// </summary>
public class HanaConnection : IDisposable
{
    public HanaConnection(string connectionString)
    {
    }

    public Task OpenAsync() => Task.FromException(new HanaException(
        "Nenhum servidor SAP HANA é alcançável por este substituto do driver (stubs/Sap.Data.Hana): a conexão não pode ser aberta."));

    public HanaCommand CreateCommand() => new();

    public void Dispose()
    {
    }
}
