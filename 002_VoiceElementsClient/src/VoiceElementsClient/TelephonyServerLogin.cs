/*
 * Plain holder for a server URL, user name and password in public fields.
 */
namespace VoiceElements.Client
{
  public class TelephonyServerLogin
  {
    public string Url;
    public string Username;
    public string Password;

    public TelephonyServerLogin()
    {
    }
  }
}
