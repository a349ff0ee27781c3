// Substituto (stand-in) do Sap.Data.Hana: não é o provedor da SAP. Ver README, "Serviços externos e substitutos".
using System.Data.Common;

namespace Sap.Data.Hana;

/// <summary>
/// Erro do provedor SAP HANA.
/// </summary>
public class HanaException : DbException
{
    public HanaException(string message) : base(message)
    {
    }
}
