// Namespaces that the Obvenix classes in the build name in using directives and take nothing
// from. Their types belong to the classes that stay out of the build (see README).
namespace Obvenix.Net { }
namespace Obvenix.Compression { }
namespace Obvenix.Services.Properties { }
