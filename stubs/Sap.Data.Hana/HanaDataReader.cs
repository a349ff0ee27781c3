// Substituto (stand-in) do Sap.Data.Hana: não é o provedor da SAP. Ver README, "Serviços externos e substitutos".
using System.Data.Common;

namespace Sap.Data.Hana;

/// <summary>
/// O tipo do reader que a engine lê; abstrato porque nenhum comando deste substituto chega a
/// retornar linhas.
/// </summary>
public abstract class HanaDataReader : DbDataReader
{
}
