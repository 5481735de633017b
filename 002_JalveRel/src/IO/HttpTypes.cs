/*
 * Three internal enums for HTTP methods, string match modes and parameter locations; UNLIMITED and
 * UNKNOWN have the default value zero.
 */
using System.IO;

namespace JalveRel.IO
{
    enum HttpMethod
    {
        UNLIMITED,
        GET,
        POST,
        PUT,
        DELETE,
        HEAD
    }

    enum MatchType
    {
        UNLIMITED,
        EQUAL,
        STARTWITH,
        ENDWITH,
        CONTAINS,
        REGULAR
    }

    enum ParamType
    {
        UNKNOWN,
        QUERY,
        HEADER,
        BODY
    }
}
