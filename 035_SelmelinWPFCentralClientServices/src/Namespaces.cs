// Namespaces that the client's files import and that hold nothing they use.
namespace Selmelin.WPF.CentralClient.Models { }
namespace Selmelin.WPF.CentralClient.Services.Config { }
namespace Selmelin.Shared.Activation { }
namespace Selmelin.Shared.Contracts { }
namespace Selmelin.Shared.Dtos.Clients { }
