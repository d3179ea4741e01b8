/*
 * On the server, asks every connected player object to save its information every 15 seconds. The
 * loop starts when SetupServer runs; the other handler entry points do nothing here.
 */
using Mirror;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SaveHandler : MonoBehaviour, IHandler
{
    /// <summary>
    /// Each run waits 15 seconds, saves, then starts a fresh copy of itself, so saves repeat for as
    /// long as this component runs coroutines.
    /// </summary>
    IEnumerator SaveLoop()
    {
        yield return new WaitForSeconds(15);
        SaveInformation();
        StartCoroutine(SaveLoop());
    }

    public void SaveInformation()
    {
        // Connections that have no player object yet are skipped.
        foreach (NetworkConnectionToClient c in NetworkServer.connections.Values)
            if (c.identity != null)
                c.identity.GetComponent<PlayerInformationSaverLoader>().SaveInformation();
    }



    #region Public Handler Functions
    public void SetupServer()
    {
        StartCoroutine(SaveLoop());
    }

    public void SetupClient()
    {

    }

    public void StartServer()
    {

    }

    public void StartClient()
    {

    }

    public void OnlineSceneLoadedServer()
    {

    }

    public void OnlineSceneLoadedClient()
    {

    }
    #endregion
}
