/*
 * Login handle polled by its owner. Once status leaves InProgress, Poll fires at most one callback
 * and clears all three, so later polls do nothing. An error of "cancelled" or "canceled" goes to
 * onCancel; any other failure goes to onFailure with the error text.
 */
using UnityEngine;
using Drasania.Net;

public class TwitterSDKLogin : Pollable
{
    internal OnSuccess onSuccess;
    internal OnCancel onCancel;
    internal OnFailure onFailure;
    /// <summary>
    /// Starts as InProgress, the enum's first member and default.
    /// </summary>
    internal Status status;
    internal string error;

    internal enum Status
    {
        InProgress,
        Successful,
        Failed
    }

    public delegate void OnSuccess();
    public delegate void OnCancel();
    public delegate void OnFailure(string errorMessage);

    public void Poll()
    {
        // Returns early when no callbacks are set or they were already cleared.
        if (onSuccess == null && onCancel == null && onFailure == null)
        {
            return;
        }
        switch (this.status)
        {
            case Status.Successful:
                if (this.onSuccess != null)
                {
                    this.onSuccess();
                }
                this.onSuccess = null;
                this.onCancel = null;
                this.onFailure = null;
                break;
            case Status.Failed:
                if (this.error == "cancelled" || this.error == "canceled")
                {
                    if (this.onCancel != null)
                    {
                        this.onCancel();
                    }
                }
                else
                {
                    if (this.onFailure != null)
                    {
                        this.onFailure(this.error);
                    }
                }
                this.onSuccess = null;
                this.onCancel = null;
                this.onFailure = null;
                break;
        }
    }
}
