/*
 * Two input kinds, keyboard entry and click entry, for the views namespace.
 */
namespace IxdaTec.Views
{
    enum InputType
    {
        keyboardInput,
        ClickInput,
    }
}
