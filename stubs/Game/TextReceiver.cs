// Stand-in for the game's TextReceiver: an object that a text input dialog writes its text to.
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}
