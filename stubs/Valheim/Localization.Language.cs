// Stand-in for the game's localization language: the stand-in speaks English.
using System;

public partial class Localization
{
    public string GetSelectedLanguage() => "English";
}
