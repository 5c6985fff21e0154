/*
 * Defines four dialog kinds: information, question, warning and error.
 */
namespace Peldevio.Ui;

public enum DialogKind
{
    Info,
    Question,
    Warning,
    Error
}
