// Namespaces that the services name in using directives and take no type from.
namespace Util { }
namespace Ufida.T.EAP.Interface.Permission { }
namespace Ufida.T.EAP.Util.UniqueCode { }
namespace Ufida.T.EAP.Aop.Policy { }
namespace Ufida.T.EAP.Interface.Entity { }
namespace Ufida.T.EAP.Exceptions { }
namespace Ufida.T.EAP.Dict { }
namespace Ufida.T.EAP.AopBase { }
namespace Ufida.T.EAP.CommonService.Util { }
namespace Ufida.T.EAP.Interface.SoftService { }
