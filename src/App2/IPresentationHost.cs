/*
 * Contract for a presentation window that can be resized, shown, hidden and closed.
 */
namespace App2;

internal interface IPresentationHost
{
    void SetSize(PresentationSize size);

    void Show();

    void Hide();

    void Close();

    bool FullInFront { get; }
}
