// CrestronSharpCS imports this namespace; the message handler keeps its queue itself.
namespace Janus.Queue
{
}
