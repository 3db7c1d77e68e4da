// Namespaces that files import but whose contents the code never uses.
namespace BranoTor.Request { }
namespace BranoTor.Images { }
namespace BranoTor.Controls { }
namespace BranoTor.Utilities.ExportImport { }
