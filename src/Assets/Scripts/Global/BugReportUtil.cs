using Drasania.Net;
using System;
using System.Collections.Generic;
using UnityEngine;

public static class BugReportUtil
{
    public static void SendReport(string id, string message, System.Diagnostics.StackTrace trace, string returnEmail = null)
    {
        message = message.Replace("\\n", "\n");
        message = message.Replace("\\r", "\r");
        message = message.Replace("\\t", "\t");
        message = message.Replace("\\\"", "\"");
        string msg = message + "\n" + trace.ToString();
        SendReport(id, msg, returnEmail);
    }

    public static void SendReport(string id, string message, Exception exception, string returnEmail = null)
    {
        string msg = message + "\n" + exception.ToString();
        Debug.LogError(msg);
        SendReport(id, msg, returnEmail);
    }

    public static void SendReport(string id, string message, string returnEmail = null)
    {
        if(GameABTests.GetSendBugReportChance(id) < UnityEngine.Random.Range(0f,1f))
            return;

        Dictionary<string,object> parameters = new Dictionary<string, object>();
        parameters[ "id" ] = id;
        parameters[ "message" ] = message;
        parameters[ "returnEmail" ] = returnEmail;

        string config = "";

#if DEBUG
            config = "debug";
#endif

    #if SERVERDEV
            config = "serverdev";
    #endif

    #if PRESS_BUILD
            config = "press";
    #endif

        parameters[ "config" ] = config;

        // send user data
        if (TurboNet.instance.IsAuthenticated())
        {
            parameters[ "userId" ] = TurboNet.instance.user.userId;
            parameters["username"] = TurboNet.instance.user.username;
            parameters["name"] = TurboNet.instance.user.name;
        }

        // send game version
        parameters[ "version" ] = Game.version;
        parameters[ "androidVersionCode" ] = Game.androidVersionCode;

        // send device info
        parameters[ "deviceModel" ] = SystemInfo.deviceModel;
        parameters[ "operatingSystem" ] = SystemInfo.operatingSystem;
        parameters[ "screen" ] = Screen.width + "x" + Screen.height + " (" + Platform.dpi + " dpi)";
        parameters[ "qualityLevel" ] = QualitySettings.names[ QualitySettings.GetQualityLevel() ];
        parameters[ "graphicsShaderLevel" ] = SystemInfo.graphicsShaderLevel.ToString();
        parameters[ "graphicsDeviceName" ] = SystemInfo.graphicsDeviceName;
        parameters[ "graphicsDeviceID" ] = SystemInfo.graphicsDeviceID.ToString();
        parameters[ "graphicsDeviceVendor" ] = SystemInfo.graphicsDeviceVendor;
        parameters[ "graphicsDeviceVendorID" ] = SystemInfo.graphicsDeviceVendorID.ToString();
        parameters[ "graphicsDeviceVersion" ] = SystemInfo.graphicsDeviceVersion;
        parameters[ "graphicsMemorySize" ] = SystemInfo.graphicsMemorySize.ToString();
        parameters[ "graphicsPixelFillrate" ] = SystemInfo.graphicsPixelFillrate.ToString();
        parameters[ "maxTextureSize" ] = SystemInfo.maxTextureSize.ToString();
        parameters[ "npotSupport" ] = SystemInfo.npotSupport.ToString();
        parameters[ "processorCount" ] = SystemInfo.processorCount.ToString();
        parameters[ "processorType" ] = SystemInfo.processorType;
        parameters[ "supportedRenderTargetCount" ] = SystemInfo.supportedRenderTargetCount.ToString();
        parameters[ "supportsAccelerometer" ] = SystemInfo.supportsAccelerometer.ToString();
        parameters[ "supportsComputeShaders" ] = SystemInfo.supportsComputeShaders.ToString();
        parameters[ "supportsGyroscope" ] = SystemInfo.supportsGyroscope.ToString();
        parameters[ "supportsImageEffects" ] = SystemInfo.supportsImageEffects.ToString();
        parameters[ "supportsInstancing" ] = SystemInfo.supportsInstancing.ToString();
        parameters[ "supportsLocationService" ] = SystemInfo.supportsLocationService.ToString();
        parameters[ "supportsRenderTextures" ] = SystemInfo.supportsRenderTextures.ToString();
        parameters[ "supportsRenderToCubemap" ] = SystemInfo.supportsRenderToCubemap.ToString();
        parameters[ "supportsShadows" ] = SystemInfo.supportsShadows.ToString();
        parameters[ "supportsSparseTextures" ] = SystemInfo.supportsSparseTextures.ToString();
        parameters[ "supportsStencil" ] = SystemInfo.supportsStencil.ToString();
        parameters[ "supportsVertexPrograms" ] = SystemInfo.supportsVertexPrograms.ToString();
        parameters[ "supportsVibration" ] = SystemInfo.supportsVibration.ToString();
        parameters[ "systemMemorySize" ] = SystemInfo.systemMemorySize.ToString();

        Client client = TurboNet.instance.InstantiateClient();
        client.SendRequest("sendbugreport", parameters,
            delegate(IDictionary<string,object> responseData, bool success, ResponseStatus status){
                TurboNet.instance.StopPollingClient(client);
            });
        TurboNet.instance.PollClient(client);
    }

    public static void ShowDefaultAlert()
    {
        string msg = string.Empty;
        msg             +=  "Please close and restart the game. If the problem persists we recommend that you reinstall the game.\n\n";

        if (MonoSingleton<TurboNet>.hasInstance && MonoSingleton<TurboNet>.instance.IsAuthenticated())
        {
            msg         +=  "All your progress is saved online and will be restored when logging in to the same account again.\n";
        }
        else
        {
            msg         +=  "All your progress will be saved online if you log in to our Multiplayer section. Please log in before reinstalling the game if you don't want to lose your progress.";
        }

        Alert.Show("Oops! Something went wrong.", msg, Alert.Type.Ok, null);
    }
}
