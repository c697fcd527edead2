namespace OpenRouterProxy;

/// <summary>
/// How setup steps are confirmed: asked interactively, accepted (--yes) or declined (--no-setup).
/// </summary>
public enum ConfirmationMode
{
    Prompt,
    Yes,
    NoSetup
}
