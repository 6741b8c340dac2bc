/*
 * Plain data record for one update: an ID, a deleted flag, a sequence number, a JSON payload
 * object and a wait handle.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Velvotro {
  public class UpdateAtom {
    public string ID;
    public bool Deleted;
    public long Seq;
    public object JSON;
    public ManualResetEvent doneEvent;

    public UpdateAtom() {
      ID = "";
      Deleted = false;
      Seq = 0;
    }

    public UpdateAtom(string id, bool deleted, long seq) {
      ID = id;
      Deleted = deleted;
      Seq = seq;
    }
  }
}
