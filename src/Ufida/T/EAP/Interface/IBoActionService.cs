/*
 * Declares the button services of business objects: BoButton arrays read and saved per object, the
 * default buttons, and shortcut menus as TMenuItem.
 */
using System.Collections;

namespace Ufida.T.EAP.Interface
{
    public interface IBoActionService
    {
        void saveBoButton(string objectName, BoButton[] btn);
        BoButton[] getDefaultButton();
        BoButton[] getBoButtonByObjectName(string objectName);
        TMenuItem[] GetShortCutMenuByObject(string objectName);
        string getUserButtons(string objName);
        IList GetActionMapButton();
    }
}
