// Namespaces that the services name in using directives and take no type from.
namespace Util { }
namespace Ufida.T.EAP.Entity.DBhelper { }
namespace Ufida.T.EAP.Interface.Permission { }
namespace Ufida.T.EAP.Dict { }
