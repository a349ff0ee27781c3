/*
 * Request body content formats, each pinned to an explicit integer value.
 */
namespace MeasureApi.Models;

public enum BodyFormat
{
    Json = 0,
    Xml = 1,
    Text = 2,
    Html = 3,
    Form = 4
}
