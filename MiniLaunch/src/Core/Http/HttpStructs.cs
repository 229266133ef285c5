/*
 * Declares the request contract: a GET/POST kind, an interface exposing status code, result text
 * and completion, and an extension adding progress.
 */
using System;
using System.Net;

namespace MiniLaunch.Classes.Core.Http
{
    public enum HttpReqType
    {
        Get,
        Post
    }

    public interface IHttpReq
    {
        HttpStatusCode Code { get; }

        String Result { get; }

        bool IsDone { get; }
        void SendRequest();

        void DispatchAction();
    }

    public interface IProgress : IHttpReq
    {
        float Progress { get; }

        bool Update();
    }
}
