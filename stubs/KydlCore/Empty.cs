namespace KydlCore.Common { }
namespace KydlCore.Core { }
namespace KydlCore.Ui { }
namespace KydlCore.Features.Hub.Contracts { }
namespace KydlCore.Features.Diagnostics.Contracts { }
