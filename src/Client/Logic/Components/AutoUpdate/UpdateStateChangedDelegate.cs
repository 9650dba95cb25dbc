/*
 * Void callback signature that receives a single UpdateClientResult and nothing else.
 */
using Shared.Client.Logic.Components.AutoUpdate.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

public delegate void UpdateStateChangedDelegate(UpdateClientResult updateResult);
