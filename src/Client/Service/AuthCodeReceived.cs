/*
 * Asynchronous callback that takes a code string and returns a Task to await.
 */
using System.Threading.Tasks;

namespace Shared.Client.Service;

public delegate Task AuthCodeReceived(string code);
