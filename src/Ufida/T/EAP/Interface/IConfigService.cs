/*
 * Declares the configuration of the navigation and the workspace: menus as Nav, their items as
 * NavItem, links, top menus as TMenuItem, user toolbars, and i18n text by language and type.
 */
using System.Collections;

namespace Ufida.T.EAP.Interface
{
    public interface IConfigService
    {
        Nav[] getAllMenu();
        NavItem[] getAllMenuItem();
        void DelTab(string idtab);
        void DelModule(string moduleName);
        void UpdateModule(Nav m);
        void SortMenu(Nav[] ms);
        void SortMenuItem(NavItem[] mis);
        void UpdateMenuItem(NavItem mi);
        void SaveMenu(Nav menu);
        /// <summary>
        /// AddMenuItem takes one NavItem under curMenu, and SaveMenuItem takes an array of them.
        /// </summary>
        void AddMenuItem(string curMenu, NavItem mi);
        void SaveMenuItem(string curMenu, NavItem[] mis);
        void DeleteMenuItem(NavItem mi);
        /// <summary>
        /// This overload names the item by its menu id and item name, while the other one takes the
        /// NavItem itself.
        /// </summary>
        void DeleteMenuItem(string idmenu, string itemname);
        Link[] getLinks();
        void addLink(Link link);
        void delLink(Link link);
        TMenuItem[] getAllTopMenu();
        void SaveUserToolBar(UserToolbar[] tools);
        UserToolbar[] getUserToolbar();
        IDictionary getStaticI18n(string language, string type);
        Hashtable getBaseWord();
    }
}
