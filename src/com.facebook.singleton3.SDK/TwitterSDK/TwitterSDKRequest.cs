/*
 * State of a single Twitter API call. Method, path and parameters are fixed at construction, while
 * status, response and error are set within the assembly as the call progresses. Status starts as
 * InProgress; TwitterRequestHandler treats any other status as finished and then reads response or
 * error.
 */
using UnityEngine;
using System.Collections.Generic;
using Drasania.Net;

public class TwitterSDKRequest
{
    public enum Status
    {
        InProgress,
        Successful,
        Failed
    }

    internal readonly string methodType;
    internal readonly string path;
    internal readonly Dictionary<string, string> parameters;

    public TwitterSDKRequest(
        string methodType,
        string path,
        Dictionary<string, string> parameters)
    {
        this.methodType = methodType;
        this.path = path;
        this.parameters = parameters;
        this.status = Status.InProgress;
    }

    public Status status { get; internal set; }
    /// <summary>
    /// TwitterRequestHandler accepts only a dictionary or a list here and reports anything else as
    /// an error.
    /// </summary>
    public object response { get; internal set; }
    public string error { get; internal set; }
}
