/*
 * Holds no state or behavior; only a parameterless constructor exists.
 */
namespace Telvovo.Core.Games
{
    public class GameManager
    {
        public GameManager()
        {
        }
    }
}
