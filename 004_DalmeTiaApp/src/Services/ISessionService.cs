/*
 * Loads and saves a SessionState object through a pair of calls.
 */
namespace DalmeTia.App.Services;

public interface ISessionService
{
    SessionState Load();
    void Save(SessionState state);
}
