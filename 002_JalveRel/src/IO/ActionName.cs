/*
 * Turns an incoming HTTP request into an action name using configurable rules built from loosely
 * typed dictionaries. An ActionNameRule owns one ActionNameMatcher and one ActionNameNaming. The
 * matcher checks the HTTP method, then the URL against a match mode, then every ActionNameParam
 * against query, header or form values. Only when all of these pass does the naming part assemble
 * a name from chosen URL segments, request values and, optionally, the method. Each part reads its
 * settings once in its constructor and afterwards only reads the request, and a null result from
 * GetActionName means the rule did not match.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Text.RegularExpressions;

using JalveRel.Tool;
using System.Text;

namespace JalveRel.IO
{
    #region 匹配参数
    /// <summary>
    /// One condition on a single request value, identified by its source (query string, header or
    /// form body) and its name, and tested against value with a match mode.
    /// </summary>
    class ActionNameParam
    {
        ParamType type;
        String name;
        MatchType match;
        String value;

        /// <summary>
        /// Expects an IDictionary&lt;String, Object&gt; with the optional keys type, name, match
        /// and value; a missing or null key leaves its field at the default. Any failure, such as a
        /// non-dictionary argument or a value that cannot be unboxed to the enum, is logged through
        /// Notify.Error and leaves the remaining fields unset instead of throwing.
        /// </summary>
        public ActionNameParam(Object _param)
        {
            try
            {
                Object _temp;
                IDictionary<String, Object> _dict = (_param as IDictionary<String, Object>);
                if (_dict.TryGetValue("type", out _temp) && _temp != null)
                {
                    type = (ParamType)_temp;     //暂存参数类型
                }
                if (_dict.TryGetValue("name", out _temp) && _temp != null)
                {
                    name = _temp.ToString();     //暂存参数名称
                }
                if (_dict.TryGetValue("match", out _temp) && _temp != null)
                {
                    match = (MatchType)_temp;    //暂存匹配类型
                }
                if (_dict.TryGetValue("value", out _temp) && _temp != null)
                {
                    value = _temp.ToString();    //暂存值
                }
            }
            catch (Exception _e)
            {
                Notify.Error(_e.ToString());
            }
        }

        /// <summary>
        /// Returns true only when the named value is present in the request and satisfies the match
        /// mode; comparisons here use the plain string methods, not the case-insensitive comparison
        /// applied to the URL.
        /// </summary>
        public bool Match(HttpRequest request)
        {
            string _paramVlaue;
            switch (type)
            {
                case ParamType.QUERY:
                    _paramVlaue = request.QueryString.Get(name);
                    break;
                case ParamType.HEADER:
                    _paramVlaue = request.Headers.Get(name);
                    break;
                case ParamType.BODY:
                    _paramVlaue = request.Form.Get(name);
                    break;
                // Any other source, including cookies, makes the condition fail.
                default: return false;
            }
            // An absent value fails every match mode, including UNLIMITED, so UNLIMITED works as a
            // pure presence check.
            if (_paramVlaue == null)
            {
                return false;
            }

            switch (match)
            {
                case MatchType.EQUAL:
                    if (!_paramVlaue.Equals(value))
                    {
                        return false;
                    }
                    // Each passing check jumps to UNLIMITED, which is the single success exit.
                    goto case MatchType.UNLIMITED;
                case MatchType.STARTWITH:
                    if (!_paramVlaue.StartsWith(value))
                    {
                        return false;
                    }
                    goto case MatchType.UNLIMITED;
                case MatchType.ENDWITH:
                    if (!_paramVlaue.EndsWith(value))
                    {
                        return false;
                    }
                    goto case MatchType.UNLIMITED;
                case MatchType.CONTAINS:
                    if (_paramVlaue.IndexOf(value) == -1)
                    {
                        return false;
                    }
                    goto case MatchType.UNLIMITED;
                case MatchType.REGULAR:
                    try
                    {
                        // The pattern is compiled on every call; an invalid pattern is logged and
                        // counts as no match rather than propagating.
                        Regex re = new Regex(value);
                        if (!re.IsMatch(_paramVlaue))
                        {
                            return false;
                        }
                    }
                    catch (Exception _e)
                    {
                        Notify.Error(_e.ToString());
                        return false;
                    }
                    goto case MatchType.UNLIMITED;
                case MatchType.UNLIMITED:
                    return true;
                // An unrecognised match value fails.
                default: return false;
            }
        }
    }
    #endregion

    #region 匹配方法/URL/参数
    /// <summary>
    /// Decides whether a rule applies: HTTP method first, then the URL under one match mode, then
    /// all parameter conditions.
    /// </summary>
    class ActionNameMatcher
    {
        HttpMethod method;
        MatchType match;
        String value;
        List<ActionNameParam> param;

        /// <summary>
        /// Reads method, match, value and params from a dictionary; unlike ActionNameParam this
        /// constructor has no try, so a bad cast or a non-dictionary argument throws to the caller.
        /// params must be an IList of dictionaries; when it is absent or empty, param stays null
        /// and no parameter checks run.
        /// </summary>
        public ActionNameMatcher(Object _matcher)
        {
            Object _temp;
            IDictionary<String, Object> _dict = (_matcher as IDictionary<String, Object>);
            if (_dict.TryGetValue("method", out _temp) && _temp != null)
            {
                method = (HttpMethod)_temp;  //暂存方法类型
            }
            if (_dict.TryGetValue("match", out _temp) && _temp != null)
            {
                match = (MatchType)_temp;    //暂存匹配类型
            }
            if (_dict.TryGetValue("value", out _temp) && _temp != null)
            {
                value = _temp.ToString();    //暂存URL
            }

            if (_dict.TryGetValue("params", out _temp) && _temp != null)
            {
                System.Collections.IList _paramList = _temp as System.Collections.IList;
                if (_paramList.Count > 0)
                {
                    param = new List<ActionNameParam>();     //暂存参数集合
                    foreach (object _pm in _paramList)
                    {
                        param.Add(new ActionNameParam(_pm));
                    }
                }
            }
        }

        public bool Match(HttpRequest request, String url)
        {
            // The request verb is compared case-sensitively with the enum member name, so
            // HttpMethod member names must spell the verb exactly as the request reports it.
            if (!method.Equals(HttpMethod.UNLIMITED))
            {
                if (!request.HttpMethod.Equals(method.ToString()))
                {
                    return false;
                }
            }
            // URL checks ignore case; for example, value /api with STARTWITH matches /API/users.
            switch (match)
            {
                case MatchType.EQUAL:
                    if (!url.Equals(value, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    goto case MatchType.UNLIMITED;
                case MatchType.STARTWITH:
                    if (!url.StartsWith(value, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    goto case MatchType.UNLIMITED;
                case MatchType.ENDWITH:
                    if (!url.EndsWith(value, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    goto case MatchType.UNLIMITED;
                case MatchType.CONTAINS:
                    if (url.IndexOf(value, StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        return false;
                    }
                    goto case MatchType.UNLIMITED;
                case MatchType.REGULAR:
                    try
                    {
                        Regex re = new Regex(value, RegexOptions.IgnoreCase);
                        if (!re.IsMatch(url))
                        {
                            return false;
                        }
                    }
                    catch (Exception _e)
                    {
                        Notify.Error(_e.ToString());
                        return false;
                    }
                    goto case MatchType.UNLIMITED;
                // Parameter conditions are combined with AND and evaluated in list order, stopping
                // at the first failure.
                case MatchType.UNLIMITED:
                    if (param != null)
                    {
                        foreach (ActionNameParam _nameParam in param)
                        {
                            if (!_nameParam.Match(request))
                            {
                                return false;
                            }
                        }
                    }
                    return true;
                default: return false;
            }
        }
    }
    #endregion

    #region 命名

    /// <summary>
    /// Builds the trailing part of an action name from the settings of one rule.
    /// </summary>
    class ActionNameNaming
    {
        bool method;
        String uri;
        String urlParams;
        String headerParams;
        String bodyParams;
        String cookieParams;

        /// <summary>
        /// uri holds either a comma list of 1-based segment positions or one signed count, and the
        /// four *Params fields hold comma-separated names of values to append. method is read with
        /// Boolean.Parse, so any value other than true or false throws from the constructor.
        /// </summary>
        public ActionNameNaming(Object _naming)
        {
            Object _temp;
            IDictionary<String, Object> _dict = (_naming as IDictionary<String, Object>);
            if (_dict.TryGetValue("uri", out _temp) && _temp != null)
            {
                uri = _temp.ToString();           //暂存uri取值
            }
            if (_dict.TryGetValue("method", out _temp) && _temp != null)
            {
                method = Boolean.Parse(_temp.ToString());           //暂存method追加
            }
            if (_dict.TryGetValue("urlParams", out _temp) && _temp != null)
            {
                urlParams = _temp.ToString();     //暂存urlParams追加
            }
            if (_dict.TryGetValue("headerParams", out _temp) && _temp != null)
            {
                headerParams = _temp.ToString();  //暂存headerParams追加
            }
            if (_dict.TryGetValue("bodyParams", out _temp) && _temp != null)
            {
                bodyParams = _temp.ToString();    //暂存bodyParams追加
            }
            if (_dict.TryGetValue("cookieParams", out _temp) && _temp != null)
            {
                cookieParams = _temp.ToString();  //暂存cookieParams追加
            }
        }

        /// <summary>
        /// Appends segments, then key=value pairs, then the method, in that fixed order. An
        /// exception such as a non-numeric uri is logged, and whatever was built so far is
        /// returned, which may be an empty string.
        /// </summary>
        public String GetName(HttpRequest request, String url)
        {
            StringBuilder _sb = new StringBuilder();
            try
            {
                if (!string.IsNullOrEmpty(uri))
                {
                    // Empty segments are dropped, so leading, trailing and doubled slashes do not
                    // shift positions; /api/v1/users/42 gives api, v1, users, 42.
                    String[] _split = url.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (uri.Contains(","))
                    {
                        // With uri 2,4 that path yields v1 and 42, each passed through
                        // JsonSerialize.From and joined by the encoded slash %2F. Positions
                        // outside the path are skipped, and the listed order is kept, so 4,2
                        // reverses them.
                        String[] _indexs = uri.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (var item in _indexs)
                        {
                            int _index = int.Parse(item) - 1;
                            if (_index >= 0 && _index < _split.Length)
                            {
                                if (_sb.Length > 0)
                                {
                                    _sb.Append("%2F");
                                }
                                _sb.Append(JsonSerialize.From(_split[_index]));
                            }
                        }
                    }
                    else
                    {
                        // A positive count takes the first N segments: 2 gives api and v1. Zero or
                        // a negative count takes the last |N| segments: -1 gives 42 and 0 gives
                        // none. A count larger than the path takes all segments.
                        int _index2 = int.Parse(uri);
                        if (_index2 > 0)
                        {
                            for (int i = 0; i < _index2; i++)
                            {
                                if (i < _split.Length)
                                {
                                    if (_sb.Length > 0)
                                    {
                                        _sb.Append("%2F");
                                    }
                                    _sb.Append(JsonSerialize.From(_split[i]));
                                }
                            }
                        }
                        else
                        {
                            // The start index is negative when |N| exceeds the segment count, and
                            // the i >= 0 check skips those positions.
                            for (int i = _split.Length + _index2; i < _split.Length; i++)
                            {
                                if (i >= 0)
                                {
                                    if (_sb.Length > 0)
                                    {
                                        _sb.Append("%2F");
                                    }
                                    _sb.Append(JsonSerialize.From(_split[i]));
                                }
                            }
                        }
                    }
                }

                // Shared by all four parameter sources, so the first appended pair gets ? and
                // every later one gets &, as in ?id=7&lang=en.
                bool first = true;

                if (!string.IsNullOrEmpty(urlParams))
                {
                    String[] _params = urlParams.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in _params)
                    {
                        String _paramVlaue = request.QueryString.Get(item);
                        // Missing or empty values, here and for headers and form fields, are left
                        // out rather than written as empty pairs.
                        if (!string.IsNullOrEmpty(_paramVlaue))
                        {
                            if (first)
                            {
                                _sb.Append('?');
                                first = false;
                            }
                            else
                            {
                                _sb.Append('&');
                            }
                            _sb.Append(item).Append('=').Append(JsonSerialize.From(_paramVlaue));
                        }
                    }
                }

                if (!string.IsNullOrEmpty(headerParams))
                {
                    String[] _params = headerParams.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in _params)
                    {
                        String _paramVlaue = request.Headers.Get(item);
                        if (!string.IsNullOrEmpty(_paramVlaue))
                        {
                            if (first)
                            {
                                _sb.Append('?');
                                first = false;
                            }
                            else
                            {
                                _sb.Append('&');
                            }
                            _sb.Append(item).Append('=').Append(JsonSerialize.From(_paramVlaue));
                        }
                    }
                }

                if (!string.IsNullOrEmpty(bodyParams))
                {
                    String[] _params = bodyParams.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in _params)
                    {
                        String _paramVlaue = request.Form.Get(item);
                        if (!string.IsNullOrEmpty(_paramVlaue))
                        {
                            if (first)
                            {
                                _sb.Append('?');
                                first = false;
                            }
                            else
                            {
                                _sb.Append('&');
                            }
                            _sb.Append(item).Append('=').Append(JsonSerialize.From(_paramVlaue));
                        }
                    }
                }

                if (!string.IsNullOrEmpty(cookieParams))
                {
                    String[] _params = cookieParams.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in _params)
                    {
                        HttpCookie _paramVlaue = request.Cookies.Get(item);
                        // Unlike the other sources, a present cookie is appended even when its
                        // value is empty.
                        if (_paramVlaue != null)
                        {
                            if (first)
                            {
                                _sb.Append('?');
                                first = false;
                            }
                            else
                            {
                                _sb.Append('&');
                            }
                            _sb.Append(item).Append('=').Append(JsonSerialize.From(_paramVlaue.Value.ToString()));
                        }
                    }
                }
                // Appends the verb in parentheses at the very end, e.g. a trailing (GET).
                if (method)
                {
                    _sb.Append(" (").Append(request.HttpMethod).Append(')');
                }
            }
            catch (Exception _e)
            {
                Notify.Error(_e.ToString());
            }
            return _sb.ToString();
        }
    }
    #endregion

    /// <summary>
    /// Public entry point pairing a display name with a matcher and a naming part.
    /// </summary>
    public class ActionNameRule
    {
        public String name;
        ActionNameMatcher matcher;
        ActionNameNaming naming;

        /// <summary>
        /// _name must be non-null because ToString is called on it; the matcher and naming
        /// dictionaries are parsed here, once per rule.
        /// </summary>
        public ActionNameRule(Object _name, Object _matcher, Object _naming)
        {
            name = _name.ToString();
            matcher = new ActionNameMatcher(_matcher);
            naming = new ActionNameNaming(_naming);
        }

        /// <summary>
        /// Returns the converted rule name, a slash, then the naming output, or null when the
        /// matcher rejects the request. The naming part may be empty, which leaves a trailing
        /// slash.
        /// </summary>
        public String GetActionName(HttpRequest request, String url)
        {

            if (matcher.Match(request, url))
            {
                return JalveRel.Tool.Strings.ToActionName(name, false) + "/" + naming.GetName(request, url);
            }

            return null;
        }
    }
}
