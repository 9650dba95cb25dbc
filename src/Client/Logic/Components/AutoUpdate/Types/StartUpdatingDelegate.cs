/*
 * Returns true on success; otherwise hands back an error through out.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public delegate bool StartUpdatingDelegate(out ErrorMessage errorMessage);
