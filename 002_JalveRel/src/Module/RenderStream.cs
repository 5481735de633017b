/*
 * Wraps the response output stream to insert a browser monitoring script into an HTML page as it
 * is written. Every member except Write forwards to the wrapped stream. Write searches for the
 * insertion point reported by Strings.IndexOfRUM only in chunks that start within the first 64 KB
 * of output. Once a point is found, the script is spliced into that chunk and all later chunks
 * pass through unchanged.
 */
using System;
using System.IO;
using System.Text;
using JalveRel.Metric;
using JalveRel.Tool;

namespace JalveRel.Module
{
    /// <summary>
    /// 实现注入js代码到http response内容中
    /// </summary>
    public class RenderStream : Stream
    {
        /// <summary>
        /// Once more than 65536 bytes have been counted, chunks pass through without a search.
        /// </summary>
        private const int MAX_RUM_POSITION = 65536;
        /// <summary>
        /// Set as soon as an insertion point is found, even if no script can be built, so no later
        /// chunk is searched.
        /// </summary>
        private Boolean HeaderFound;
        private int writtenLen;//记录已经写入的内容长度
        private TAction JalverelAction;

        public override bool CanRead { get { return OutputStream.CanRead; } }
        public override bool CanSeek { get { return OutputStream.CanSeek; } }
        public override bool CanWrite { get { return OutputStream.CanWrite; } }

        private Encoding ContentEncoding { get; set; }
        public override long Length { get { return OutputStream.Length; } }

        private Stream OutputStream { get; set; }
        public override long Position
        {
            get { return OutputStream.Position; }
            set { OutputStream.Position = value; }
        }
        public override void Close()
        {
            OutputStream.Close();
            base.Close();
        }
        public override void Flush()
        {
            OutputStream.Flush();
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            return OutputStream.Read(buffer, offset, count);
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            return OutputStream.Seek(offset, origin);
        }
        public override void SetLength(long value)
        {
            OutputStream.SetLength(value);
        }

        public RenderStream(TAction action, Stream outputStream, Encoding outputEncoding)
        {
            this.JalverelAction = action;
            this.OutputStream = outputStream;
            this.ContentEncoding = outputEncoding;
            this.writtenLen = 0;
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                return;
            }
            if (offset < 0)
            {
                return;
            }
            if (count <= 0)
            {
                return;
            }

            // The count grows before the search, so a chunk is searched when the total before it
            // is at most 65536: with 40000-byte chunks the first two are searched and the third is
            // not.
            if (this.HeaderFound || writtenLen > RenderStream.MAX_RUM_POSITION)
            {
                this.OutputStream.Write(buffer, offset, count);
                return;
            }
            this.writtenLen += count;
            bool writeContent = false;
            try
            {
                // True means the chunk was already written with the script; false leaves the
                // writing to the finally block, and an exception writes the chunk as it is.
                writeContent = WriteBrowserMonitoringHeaders(buffer, offset, count);
            }
            catch
            {
                this.OutputStream.Write(buffer, offset, count);
                writeContent = true;
            }
            finally
            {
                if (!writeContent)
                {
                    this.OutputStream.Write(buffer, offset, count);
                }
            }
        }
        private Boolean WriteBrowserMonitoringHeaders(byte[] buffer, int offset, int count)
        {
            // The position is relative to offset; the bytes before it, then the script encoded
            // with the response encoding, then the remaining bytes are written in that order.
            int injectHeadPartPos = Strings.IndexOfRUM(buffer, offset, count, RenderStream.MAX_RUM_POSITION);
            if (injectHeadPartPos >= 0)//找到了注入位置
            {
                this.HeaderFound = true;

                String rumScript = this.buildScript();
                // With no script, false is returned and Write sends the chunk unchanged.
                if (String.IsNullOrEmpty(rumScript))
                    return false;
                byte[] rumScriptBytes = this.ContentEncoding.GetBytes(rumScript);
                //写入之前的内容
                if (injectHeadPartPos > 0)
                {
                    this.OutputStream.Write(buffer, offset, injectHeadPartPos);
                }
                //写入rum script
                this.OutputStream.Write(rumScriptBytes, 0, rumScriptBytes.Length);
                //写入剩余内容
                if (injectHeadPartPos < count)
                {
                    this.OutputStream.Write(buffer, offset + injectHeadPartPos, count - injectHeadPartPos);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// 组装javascrit代码
        /// </summary>
        /// <returns></returns>
        private String buildScript()
        {
            try
            {
                String rumScriptTempalte = this.JalverelAction.Config.rum_script;
                // The agent object is inserted just before the template's last '}' and the whole
                // is wrapped in a script tag; for "{a();}" the result is
                // "<script>{a();ty_rum.agent={id:'...',n:'...',tid:'...',q:...,a:...};}</script>".
                int lastPos = rumScriptTempalte.LastIndexOf('}');
                if (lastPos > 0)
                {
                    String firstPart = rumScriptTempalte.Substring(0, lastPos);
                    String lastPart = rumScriptTempalte.Substring(lastPos);
                    StringBuilder sb = new StringBuilder(rumScriptTempalte.Length + 256);
                    sb.Append("<script>");
                    sb.Append(firstPart);
                    sb.Append("ty_rum.agent={id:'");
                    sb.Append(Strings.getAppInstanceId(this.JalverelAction.Config.jalverel_id_secret));
                    sb.Append("',n:'");
                    sb.Append(this.JalverelAction.ActionName);

                    sb.Append("',tid:'");
                    sb.Append(this.JalverelAction.TracerId);

                    sb.Append("',q:");
                    sb.Append(this.JalverelAction.Queue);

                    sb.Append(",a:");
                    sb.Append(this.JalverelAction.Server);

                    sb.Append("};");
                    sb.Append(lastPart);
                    sb.Append("</script>");
                    return sb.ToString();
                }

            }
            catch (Exception ex)
            {
                Notify.Error(ex.Message);
            }
            // A template with no '}' past its first character, or any error, yields null, and the
            // page is sent without the script.
            return null;
        }
    }
}
