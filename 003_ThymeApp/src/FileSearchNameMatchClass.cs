/*
 * Lists the kinds of name match, from None through Exact.
 */
namespace ThymeApp;

public enum FileSearchNameMatchClass
{
    None,
    Substring,
    WordSubstring,
    WordPrefix,
    NamePrefix,
    Exact
}
