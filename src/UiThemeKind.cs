namespace Solbevan;

/// <summary>
/// The app's two colour schemes. Warm comes first: it is the default.
/// </summary>
internal enum UiThemeKind
{
    Warm,
    Classic,
}
