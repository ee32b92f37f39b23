// Stand-in for the game's TextReceiver: the text a receiver hands the text box and takes back from it.
public partial interface TextReceiver
{
    string GetText();
    void SetText(string text);
}
