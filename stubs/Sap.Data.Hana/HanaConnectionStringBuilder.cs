// Substituto (stand-in) do Sap.Data.Hana: não é o provedor da SAP. Ver README, "Serviços externos e substitutos".
using System.Data.Common;

namespace Sap.Data.Hana;

/// <summary>
/// Monta a connection string a partir das propriedades que a engine define.
/// </summary>
public class HanaConnectionStringBuilder : DbConnectionStringBuilder
{
    public string? Server { set => this["Server"] = value; }
    public string? UserID { set => this["UserID"] = value; }
    public string? Password { set => this["Password"] = value; }
    public string? Database { set => this["DatabaseName"] = value; }
    public bool Encrypt { set => this["Encrypt"] = value; }
    public bool SSLValidateCertificate { set => this["sslValidateCertificate"] = value; }
}
