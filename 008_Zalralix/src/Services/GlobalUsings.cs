// Namespaces the service files use without naming them (they were written against project-wide usings).
global using ElementsHub.Runs;
global using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
global using Jalsavo.DataVault.Entities.Business.Jobs;
global using Jalsavo.DataVault.Entities.Business.Measurements;
global using Jalsavo.DataVault.Entities.Business.Tuples;
global using Jalsavo.SeltaVex.Logger;
global using Schema;
global using Zalralix.Helpers;
global using Zalralix.Porters;
