namespace IxbeVio.Package.Screens;

/// <summary>Every screen re-renders its texts on language change.</summary>
internal interface IScreen
{
    void ApplyTexts(IxbeVio.Package.Logic.Texts texts);
}
