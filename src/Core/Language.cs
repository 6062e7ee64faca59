/*
 * Dialogue contracts. An environment captures a fence and context, checks access, executes intents
 * and takes snapshots, logs diagnostics, and returns text for a key given Russian and English
 * strings. A module provider and a transport are called asynchronously with a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface ILanguageFlowEnvironment
    {
        LanguageContextFence CaptureFence(int dialogueVersion);
        LanguageContextInput CaptureContext();
        DialogueAccess CheckAccess();
        bool CanExecute(DialogueIntent intent);
        DialogueExecutionResult Execute(DialogueIntent intent);
        DialogueSnapshot CaptureSnapshot(DialogueIntentKind kind);
        string Text(string key, string russian, string english);
        string Format(string key, string russian, string english, params object[] args);
        void Diagnostic(string eventName, string details);
    }

    public interface ILanguageModuleProvider
    {
        string Name { get; }
        bool IsEnabled { get; }
        Task<string> RequestAsync(LanguageModuleRequest request, CancellationToken cancellationToken);
    }

    public interface ILanguageTransport
    {
        Task<LanguageTransportResponse> SendAsync(LanguageTransportRequest request, CancellationToken cancellationToken);
    }
}
