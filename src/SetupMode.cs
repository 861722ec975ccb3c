namespace SelreZo;

/// <summary>Was der Setup-Assistent tut.</summary>
public enum SetupMode
{
    Install,
    Update,
    Uninstall
}
