/*
 * Represents a sandbox object tied to a URL: Constructor(string) runs the inherited setup and then
 * stores the URL, which Inspect reports inside quotes; the disposal overrides only defer to the
 * base class.
 */
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class Radio : Object
    {
        protected string url;

        public Radio(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect()
        {
            // For example, a URL of x gives Radio (URL: "x"), and a null URL yields empty quotes.
            return $"Radio (URL: \"{url}\")";
        }

        public void Constructor(string url)
        {
            Constructor();
            this.url = url;
        }

        public long GetPosition()
        {
            return 0;
        }

        public void Pause()
        {
        }

        public void Play()
        {
            
        }

        public void Stop()
        {
        }

        public void Volume(int volume)
        {
        }

        protected override void dispose()
        {
            base.dispose();
        }

        protected override void shutdown()
        {
            base.shutdown();
        }
    }
}
