/*
 * Adds the Beastferry console commands: server-only reloading and importing of the profile
 * configuration, a read-only status listing, and a rescue request for a nearby tamed creature. The
 * Harmony postfix on Terminal.InitTerminal calls Register, and the static flag keeps repeated
 * terminal setups from adding the commands twice.
 */
using System.IO;using System.Linq;using System.Text;using System.Runtime.Serialization.Json;
namespace Ellavex.Beastferry;
internal static class Commands {
static bool registered;
internal static void Register(){
if(registered)return;registered=true;
new Terminal.ConsoleCommand("bf_reload",Text.T("Serveur : recharger la configuration Beastferry.","Server: reload Beastferry configuration."),args=>{
// Only the server may reload; clients and sessions with no ZNet instance get the denied message.
if(!ZNet.instance||!ZNet.instance.IsServer()){args.Context.AddString(Text.Get("denied"));return;}
// Reports the profile message when LoadProfiles leaves Profiles null, and the changed message
// otherwise.
Plugin.Instance.Config.Reload();Plugin.LoadProfiles();args.Context.AddString(Text.Get(Plugin.Profiles==null?"profile":"changed"));
});
new Terminal.ConsoleCommand("bf_profiles",Text.T("Serveur : importer BepInEx/config/Beastferry/profiles.json.","Server: import BepInEx/config/Beastferry/profiles.json."),args=>{
if(!ZNet.instance||!ZNet.instance.IsServer()){args.Context.AddString(Text.Get("denied"));return;}
// The text is deserialized and validated before it is stored, so any error leaves ProfileJson
// unchanged. The size limit counts characters, not UTF-8 bytes.
try{var text=File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath,"Beastferry","profiles.json"));if(text.Length>65536)throw new System.ArgumentException("Profile file exceeds 64K");using(var stream=new MemoryStream(Encoding.UTF8.GetBytes(text)))((Profiles)new DataContractJsonSerializer(typeof(Profiles)).ReadObject(stream)).Validate();Plugin.ProfileJson.Value=text;Plugin.Instance.Config.Save();Plugin.LoadProfiles();args.Context.AddString(Text.Get("changed"));}
catch(System.Exception error){args.Context.AddString(Text.Get("profile")+" "+error.Message);}
});
new Terminal.ConsoleCommand("bf_status",Text.T("État du transport, lecture seule.","Read-only transport status."),args=>{
args.Context.AddString("Beastferry "+Plugin.BuildVersion+" · "+Text.T("Passagers chargés : ","Loaded passengers: ")+Transport.Passengers.Count);
if(!Player.m_localPlayer||!Plugin.Ready)return;
// Lists only tamed, non-player creatures within RescueRange that Recovery.Stuck flags, with their
// ZDO owner and physics state for diagnosis.
foreach(var creature in Character.GetAllCharacters().Where(c=>c&&!c.IsPlayer()&&c.IsTamed()&&Recovery.Stuck(c)&&UnityEngine.Vector3.Distance(c.transform.position,Player.m_localPlayer.transform.position)<=Plugin.RescueRange.Value)){var zdo=creature.GetComponent<ZNetView>().GetZDO();var record=State.Read(zdo);var body=Native.Body(creature);args.Context.AddString(creature.GetZDOID()+" "+creature.GetHoverName()+" aboard="+State.Aboard(creature)+" boat="+record?.Boat+" owner="+zdo.GetOwner()+" gravity="+(body&&body.useGravity)+" sleeping="+creature.GetComponent<BaseAI>()?.IsSleeping());} });
new Terminal.ConsoleCommand("bf_rescue",Text.T("bf_rescue [UID] : libérer un animal bloqué proche (sans UID : le plus proche).","bf_rescue [UID]: release a nearby stuck animal (no UID: nearest)."),args=>{
var player=Player.m_localPlayer;if(!player||!Plugin.Ready){args.Context.AddString(Text.Get("missing"));return;}
// Args[0] is the command name, so a length of 2 means a UID was given and anything longer prints
// usage.
if(args.Args.Length>2){args.Context.AddString("bf_rescue [UID] — bf_status");return;}
var ready=Character.GetAllCharacters().Where(c=>c&&!c.IsPlayer()&&c.IsTamed()&&!c.IsDead()&&UnityEngine.Vector3.Distance(c.transform.position,player.transform.position)<=Plugin.RescueRange.Value);
// A given UID must match a living tamed creature in range by its ZDOID text; with no UID,
// Recovery.Nearest chooses.
var creature=args.Args.Length==2?ready.FirstOrDefault(c=>c.GetZDOID().ToString()==args.Args[1]):Recovery.Nearest(player);
if(!creature){args.Context.AddString(Text.Get("missing"));return;}
args.Context.AddString("bf_rescue "+creature.GetZDOID()+" "+creature.GetHoverName());Network.Send(null,creature,ActionKind.Rescue);
});
}
}
[HarmonyLib.HarmonyPatch(typeof(Terminal),nameof(Terminal.InitTerminal))]
internal static class RegisterCommands {
[HarmonyLib.HarmonyPostfix]static void Postfix(){Commands.Register();}
}
