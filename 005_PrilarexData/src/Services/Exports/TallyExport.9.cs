namespace Prilarex.Data.Services.Exports;

internal sealed partial class TallyExport
{
}
