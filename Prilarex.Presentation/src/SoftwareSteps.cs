using System.Collections.Generic;
using Prilarex.Data.Services.Imports;

namespace Prilarex.Presentation;
/// <summary>
/// One external software's export instructions, in UI terms: the ways out, the screen's
/// sub-title and intro, and the wording when no GST was brought in.
/// </summary>
public sealed record SoftwareSteps(OldSoftware Software, string Choice, string Name, string Intro, IReadOnlyList<ExportWay> Ways, string NoGst);
