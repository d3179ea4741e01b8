/*
 * Runs the login menu. Start looks up the network manager, takes its DHAuth authenticator, fills
 * in default field values and subscribes to the authenticator's result events. The connect and
 * register buttons start coroutines that start the client, poll auth.HasDH every 0.4 s until it
 * turns true or the timeout runs out, then send the credentials. The reply comes back through the
 * subscribed events. Each event handler shows the popup, resets HasDH, clears
 * doingNetworkOperation, disconnects and empties the inputs. The doingNetworkOperation flag is
 * shared by both routines, so only one attempt runs at a time.
 */
using System.Collections;
using Mirror;
using MongoDB.Bson;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


public class LoginScreen : MonoBehaviour
{
    [SerializeField] private GameObject mainScreen;

    [SerializeField] private GameObject accountCreationPopup;

    [SerializeField] private CustomNetworkManager manager;

    [SerializeField] private TMP_InputField username;
    [SerializeField] private TMP_InputField password;
    [SerializeField] private TMP_InputField ipAddress;

    [SerializeField] private TextMeshProUGUI accountCreationPopupText;

    /// <summary>
    /// The polling loops keep waiting while curTimeout &lt;= 5. After 12 steps of 0.4 s the total
    /// is 4.8, so one more wait runs, and the loop gives up at about 5.2 s.
    /// </summary>
    private float registerAuthTimeout = 5f;

    private DHAuth auth;

    /// <summary>
    /// Set while a connect or register routine is waiting for the handshake. A second button press
    /// during that time returns at once instead of starting another client.
    /// </summary>
    [SerializeField] private bool doingNetworkOperation = false;
    private float curTimeout = 0;

    void Start()
    {
        // The serialized reference is overwritten here. The authenticator must be a DHAuth, or
        // auth is null and RegisterHandlers fails.
        manager                                          = FindObjectOfType<CustomNetworkManager>();
        auth                                             = manager.authenticator as DHAuth;
        mainScreen.SetActive(true);
        ipAddress.SetTextWithoutNotify("127.0.0.1");
        username.SetTextWithoutNotify("test");
        password.SetTextWithoutNotify("test");
        RegisterHandlers();
        Cursor.visible = true;
    }

    private void RegisterHandlers()
    {
        auth.OnAccountCreatedSucessfully.AddListener(RegistrationComplete);
        auth.OnAccountCreationFailed.AddListener(RegistrationFailed);
        auth.OnLoginFailed.AddListener(LoginFailed);
    }

    void OnDisable()
    {
        auth.OnAccountCreatedSucessfully.RemoveListener(RegistrationComplete);
        auth.OnAccountCreationFailed.RemoveListener(RegistrationFailed);
        auth.OnLoginFailed.RemoveListener(LoginFailed);
    }

    void Update()
    {
        // The field's text is copied every frame, so StartClient and StartHost always use whatever
        // address is currently typed in.
        manager.networkAddress = ipAddress.text;
    }

    public void Server()
    {
        manager.StartServer();
    }

    public void Host()
    {
        // The credentials are stored on the authenticator before StartHost, so the authenticator
        // has them when the host starts. The Server path starts with no credentials.
        auth.username = username.text;
        auth.password = password.text;
        manager.StartHost();
    }

    /// <summary>
    /// RegistrationFailed and LoginFailed below repeat these steps with the reason text instead.
    /// </summary>
    public void RegistrationComplete(NetworkConnection conn)
    {
        accountCreationPopupText.text = "Account created successfully, click to return to login.";
        accountCreationPopup.SetActive(true);
        // Resetting HasDH makes the next routine's polling loop wait for a new handshake instead
        // of moving straight on.
        auth.HasDH = false;
        doingNetworkOperation = false;
        NetworkClient.Disconnect();
        ClearAllInputs();
    }

    public void RegistrationFailed(string reason)
    {
        accountCreationPopupText.text = $"{reason}, click to return to login.";
        accountCreationPopup.SetActive(true);
        auth.HasDH = false;
        doingNetworkOperation = false;
        NetworkClient.Disconnect();
        ClearAllInputs();
    }

    public void LoginFailed(string reason)
    {
        accountCreationPopupText.text = $"{reason}, click to return to login.";
        accountCreationPopup.SetActive(true);
        auth.HasDH = false;
        doingNetworkOperation = false;
        NetworkClient.Disconnect();
        ClearAllInputs();
    }

    public void DisablePopup()
    {
        accountCreationPopup.SetActive(false);
    }

    void ClearAllInputs()
    {
        password.text = "";
        username.text = "";
    }

    public void ConnectToServer()
    {
        StartCoroutine(ConnectionRoutine());
    }

    IEnumerator ConnectionRoutine()
    {
        // Empty fields end the routine before any client is started, so nothing needs to be
        // undone.
        if(username.text == "" || password.text == "") yield break;
        if(doingNetworkOperation) yield break;
        curTimeout = 0;
        manager.StartClient();
        doingNetworkOperation = true; 
        while(!auth.HasDH && curTimeout <= registerAuthTimeout) 
        {
            yield return new WaitForSeconds(0.4f);
            curTimeout += 0.4f;
        }
        // When the wait times out the client is stopped, so the next button press starts with a
        // fresh connection.
        if(!auth.HasDH) //Timeout
        {
            doingNetworkOperation = false;
            manager.StopClient();
            auth.HasDH = false;
            yield break;
        }
        auth.Authenticate(username.text, password.text);
        // The flag is cleared as soon as the request is sent, not when the reply arrives. The
        // result handlers clear it again.
        doingNetworkOperation = false;
    }

    IEnumerator RegisterRoutine()
    {
        if(username.text == "" || password.text == "") yield break;
        if(doingNetworkOperation) yield break;
        curTimeout = 0;
        doingNetworkOperation = true;
        manager.StartClient();
        while(!auth.HasDH && curTimeout <= registerAuthTimeout)
        {
            yield return new WaitForSeconds(0.4f);
            curTimeout += 0.4f;
        }
        
        if(!auth.HasDH) //Timeout
        {
            doingNetworkOperation = false;
            manager.StopClient();
            auth.HasDH = false;
            yield break;
        }
        auth.Register(username.text, password.text);
        doingNetworkOperation = false;
    }

    public void RegisterAccount()
    {
        StartCoroutine(RegisterRoutine());
    }
}
