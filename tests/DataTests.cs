using CyberHacker.Data;
using CyberHacker.Game;
using Godot;

namespace CyberHacker.Tests;

public class DataTests
{
    [Fact]
    public void ContentLoadsAndEverySubnetGeneratesFromOneSeed()
    {
        var session = Play.Session(Play.Start());
        session.StartNewRun();

        Assert.NotNull(session.Achievements);
        Assert.All(session.State.OwnedProgramIds, id => Assert.True(session.Content.Programs.ContainsKey(id)));

        var levels = PrototypeContent.LoadRunLevels();
        var templates = ServerCatalog.Load("res://Data/Servers/subnet_01.json");
        for (int subnet = 1; subnet <= SubnetGenerator.TotalSubnets; subnet++)
        {
            var servers = SubnetGenerator.Create(subnet, levels, templates, session.Content, session.State.RunSeed);
            var mainframe = Assert.Single(servers, s => s.Kind == ServerKind.Mainframe);
            Assert.Equal(levels[subnet - 1].BossId, mainframe.EnemyIds[0]);
            Assert.All(servers.Where(s => s.Kind == ServerKind.Combat), s => Assert.NotEmpty(s.EnemyIds));
            new GameState(currentSubnet: subnet, runSeed: session.State.RunSeed).GenerateSubnet(servers);
        }
    }
}
