extern alias rc;
using System.IO;
using Xunit;
using UpdateCore = rc::UpdateCore;

public class ResourceCenterTests {
    [Fact]
    public void StartRollsBackAJournalThatStoppedBeforeReplacing() {
        using (var box = new Sandbox()) {
            box.Write("updates/update-journal.json", "{\"phase\":\"verified\",\"backup\":\"backups/update-1\"}");
            var run = box.Run("ResourceCenter.exe", null);
            Assert.Equal(0, run.Code);
            Assert.Contains("开始替换前中断", run.Out);
            var state = UpdateCore.Object(run.Out.Split('\n')[1]);
            Assert.Equal("2.2.2", state["current"]);
            Assert.Equal("rolled_back", UpdateCore.ReadJournal(box.App)["phase"]);
        }
    }
}
