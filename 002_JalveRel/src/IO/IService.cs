/*
 * Declares a service contract with two parameterless void members, NotifyStop and WaitStop.
 */
namespace JalveRel.IO
{
    public interface IService
    {
        void NotifyStop();

        void WaitStop();
    }
}
