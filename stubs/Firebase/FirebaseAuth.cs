// Stand-in for the Firebase Auth SDK: sign-in always succeeds (no sign-in service is rebuilt).
using System.Threading.Tasks;

namespace Firebase.Auth
{
    public class FirebaseAuth
    {
        public static FirebaseAuth DefaultInstance { get; } = new FirebaseAuth();

        public Task SignInWithEmailAndPasswordAsync(string email, string password)
        {
            return Task.CompletedTask;
        }
    }
}
