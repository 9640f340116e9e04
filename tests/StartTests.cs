using System.Linq;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartSetsUpCoreAndOpensTheMainMenu()
    {
        using (var h = new Harness())
        {
            Assert.NotNull(h.Core.EnergyStorage);
            Assert.NotNull(h.Core.Playlist);
            Assert.Equal(Ui.GameState.Menu, h.Game.GameState);
            Assert.Equal("Beats", h.Game.Songs.Embedded.Files.GetItem(0).Title);
        }
    }
}
