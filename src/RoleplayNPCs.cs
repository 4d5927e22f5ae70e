using BepInEx; using BepInEx.Bootstrap; using HarmonyLib; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Security.Cryptography;
using System.Text; using System.Text.RegularExpressions; using LandeRen.Core; using LandeRen.TranslationLoader; namespace LandeRen.RoleplayNPCsAdapter {
public static class Compatibility {
 public static void Verify(Assembly roleplay){try{
  Require(roleplay,"RoleplayNPCs.NpcDialogue","Localize",typeof(string),typeof(string));
  MethodInfo unpack=Require(roleplay,"RoleplayNPCs.NpcSpeechGrammar","Unpack",typeof(void),typeof(string).MakeByRefType(),typeof(int).MakeByRefType(),typeof(int).MakeByRefType());
  MethodInfo snap=Require(roleplay,"RoleplayNPCs.NpcDialogueCatalog","ReadSnapshot",typeof(bool),typeof(string),typeof(string).MakeByRefType(),typeof(string).MakeByRefType(),typeof(string).MakeByRefType());
  MethodInfo resolve=Require(roleplay,"RoleplayNPCs.NpcSpeechGrammar","Resolve",typeof(string),typeof(string),typeof(int),typeof(int));
  foreach(int speaker in new[]{-1,0,1})foreach(int listener in new[]{-1,0,1}){object[] a={"@rpnpcg|"+Code(speaker)+"|"+Code(listener)+"|probe",99,99};unpack.Invoke(null,a);Equal(a[0],"probe","grammar payload");Equal(a[1],speaker,"speaker model");Equal(a[2],listener,"listener model");Equal(resolve.Invoke(null,new object[]{"{speaker:male|female|unknown}/{listener:male|female|unknown}/{name}",speaker,listener}),Gender(speaker)+"/"+Gender(listener)+"/{name}","grammar alternatives");}
  object[] plain={"Talk",99,99};unpack.Invoke(null,plain);Equal(plain[0],"Talk","plain input");Equal(plain[1],-1,"plain speaker");Equal(plain[2],-1,"plain listener");
  foreach(string bad in new[]{"@rpnpcg|x|1|Talk","@rpnpcg|0|1|@rpnpcg|0|1|Talk"}){object[] a={bad,99,99};unpack.Invoke(null,a);Equal(a[0],"","invalid grammar rejection");}
  string english="Hello {name}. {speaker:He|She|They} spoke.", russian="Привет, {name}.", name="Árvíztűrő";
  object[] s={"@rpnpcd|"+B64(english)+"|"+B64(russian)+"|"+B64(name),null,null,null};Equal(snap.Invoke(null,s),true,"snapshot recognition");Equal(s[1],english,"snapshot English");Equal(s[2],russian,"snapshot Russian");Equal(s[3],name,"snapshot UTF8 name");
  foreach(string bad in new[]{"@rpnpcd|%%%|%%%|","@rpnpcd|YQ==|Yg==","@rpnpcd|"+new string('a',8193)}){object[] a={bad,null,null,null};Equal(snap.Invoke(null,a),true,"invalid snapshot recognition");Equal(a[1],"","invalid snapshot English rejection");Equal(a[2],"","invalid snapshot Russian rejection");Equal(a[3],"","invalid snapshot name rejection");}
  object[] plainSnap={"Talk",null,null,null};Equal(snap.Invoke(null,plainSnap),false,"plain snapshot fallback");
  Equal(resolve.Invoke(null,new object[]{"Árvíztűrő {name}",-1,-1}),"Árvíztűrő {name}","literal preservation");
  Equal(resolve.Invoke(null,new object[]{"{speaker:|female|}",0,0}),"","empty grammar alternative");
 }catch(Exception ex){Exception cause=ex is TargetInvocationException&&ex.InnerException!=null?ex.InnerException:ex;throw new InvalidOperationException("RoleplayNPCs translation contract incompatible; original text retained. "+cause.Message,cause);}}
 static MethodInfo Require(Assembly assembly,string type,string name,Type result,params Type[] args){MethodInfo m=TranslationBridge.Method(assembly,type,name,args);if(m.ReturnType!=result||m.ContainsGenericParameters||!m.IsStatic||m.GetMethodBody()==null)throw new MissingMethodException(type+"."+name+": unsupported signature or body.");return m;}
 static void Equal(object actual,object expected,string check){if(!object.Equals(actual,expected))throw new InvalidOperationException("Failed compatibility probe: "+check);}
 static string Code(int model){return model>=0?model.ToString(System.Globalization.CultureInfo.InvariantCulture):"?";}static string Gender(int model){return model==1?"female":model==0?"male":"unknown";}
 static string B64(string value){return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));}}
public sealed class CatalogTranslationIndex {
 readonly Dictionary<string,string> pairs=new Dictionary<string,string>(StringComparer.Ordinal);
 readonly Dictionary<string,string> events=new Dictionary<string,string>(StringComparer.Ordinal);
 public int MappedRows{get;private set;} public int SkippedRows{get;private set;} public static string Pair(string en,string ru){return en.Length+":"+en+ru;}
 public static JObject Read(Assembly assembly,string resource){using(Stream s=assembly.GetManifestResourceStream(resource)??throw new InvalidDataException("Missing resource: "+resource)){if(s.Length>2097152)throw new InvalidDataException("Oversized catalog resource.");using(var r=new StreamReader(s,new UTF8Encoding(false,true)))using(var json=new JsonTextReader(r){MaxDepth=32,DateParseHandling=DateParseHandling.None})return JObject.Load(json,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error});}}
 public CatalogTranslationIndex(Assembly roleplay,Dictionary<string,string> translations){Assembly landeren=typeof(CatalogTranslationIndex).Assembly;Dictionary<string,JToken> old=Read(landeren,"LandeRen.catalog.json")["lines"].ToDictionary(x=>(string)x["id"],StringComparer.Ordinal);Dictionary<string,string> choices=Read(landeren,"LandeRen.collisions.json")["choices"].ToDictionary(x=>Pair((string)x["en"],(string)x["ru"]),x=>(string)x["key"],StringComparer.Ordinal);
  JObject file=Read(roleplay,"RoleplayNPCs.DialogueDefaults.json");if((int?)file["version"]!=1||!(file["lines"] is JArray lines)||lines.Count==0||lines.Count>4096)throw new InvalidDataException("Unsupported catalog schema.");
  HashSet<string> ids=new HashSet<string>(StringComparer.Ordinal),keys=new HashSet<string>(StringComparer.Ordinal),conflicts=new HashSet<string>(StringComparer.Ordinal);
  foreach(JToken row in lines){string id=(string)row["id"],key=(string)row["key"],en=(string)row["en"],ru=(string)row["ru"];if(string.IsNullOrEmpty(id)||string.IsNullOrEmpty(key)||en==null||ru==null||en.Length>512||ru.Length>512||!ids.Add(id)||!keys.Add(key))throw new InvalidDataException("Invalid catalog row.");
   string pair=Pair(en,ru);JToken orig;if(!old.TryGetValue(id,out orig)||new[]{"key","en","ru"}.Any(f=>(string)row[f]!=(string)orig[f])){SkippedRows++;continue;}
   string choice;string selected=choices.TryGetValue(pair,out choice)?choice:key;string hu;if(!translations.TryGetValue(selected,out hu)&&!translations.TryGetValue(en,out hu)){SkippedRows++;continue;}
   if(TranslationBridge.Tokens(en)!=TranslationBridge.Tokens(hu))throw new InvalidDataException("Catalog placeholder mismatch: "+id);string existing;if(pairs.TryGetValue(pair,out existing)&&existing!=hu){conflicts.Add(pair);SkippedRows++;continue;}pairs[pair]=hu;if(key.StartsWith("@rpnpc|",StringComparison.Ordinal))events[key.Substring(7)]=pair;MappedRows++;}
  foreach(string p in conflicts)pairs.Remove(p);foreach(JToken row in Read(landeren,"LandeRen.extra-snapshots.json")["lines"]){string en=(string)row["en"],ru=(string)row["ru"];string hu;if(translations.TryGetValue(en,out hu))pairs[Pair(en,ru)]=hu;}}
 public bool Snapshot(string en,string ru,out string hu){return pairs.TryGetValue(Pair(en??"",ru??""),out hu);}
 public bool Event(string id,string en,string ru,out string hu){hu=null;string p;return events.TryGetValue(id,out p)&&p==Pair(en,ru)&&pairs.TryGetValue(p,out hu);}}
/// <summary>Event-table matching, checked against the catalog index and the active content snapshot.</summary>
public sealed class EventTranslation {
 readonly FieldInfo english,russian,store;readonly MethodInfo storeSnapshot,readSnapshot;readonly CatalogTranslationIndex index;
 public EventTranslation(Assembly roleplay,CatalogTranslationIndex index){this.index=index;Type dialogue=roleplay.GetType("RoleplayNPCs.NpcDialogue",true);
  english=dialogue.GetField("EnglishEvents",BindingFlags.Static|BindingFlags.NonPublic);russian=dialogue.GetField("RussianEvents",BindingFlags.Static|BindingFlags.NonPublic);
  foreach(FieldInfo f in new[]{english,russian})if(f==null||f.FieldType!=typeof(Dictionary<string,string>))throw new MissingFieldException("Event dictionary contract changed.");
  store=roleplay.GetType("RoleplayNPCs.NpcDialogueContent",true).GetField("_store",BindingFlags.Static|BindingFlags.NonPublic);if(store==null)throw new MissingFieldException("Active content store changed.");
  storeSnapshot=store.FieldType.GetMethod("Snapshot",BindingFlags.Instance|BindingFlags.NonPublic,null,new[]{typeof(string)},null);
  readSnapshot=TranslationBridge.Method(roleplay,"RoleplayNPCs.NpcDialogueCatalog","ReadSnapshot",typeof(string),typeof(string).MakeByRefType(),typeof(string).MakeByRefType(),typeof(string).MakeByRefType());
  if(storeSnapshot==null||storeSnapshot.ReturnType!=typeof(string))throw new MissingMethodException("Active snapshot contract changed.");}
 public bool Try(string text,out string hu,out string parameter){hu=null;parameter=null;if(!text.StartsWith("@rpnpc|",StringComparison.Ordinal)||text.Length>1024)return false;string[] parts=text.Substring(7).Split('|');if(parts.Length>2||parts[0].Length==0)return false;
  Dictionary<string,string> en=(Dictionary<string,string>)english.GetValue(null),ru=(Dictionary<string,string>)russian.GetValue(null);string oldEn,oldRu;
  if(!en.TryGetValue(parts[0],out oldEn)||!ru.TryGetValue(parts[0],out oldRu)||!index.Event(parts[0],oldEn,oldRu,out hu))return false;
  object instance=store.GetValue(null);if(instance!=null){object[] args={storeSnapshot.Invoke(instance,new object[]{text}),null,null,null};if(!(bool)readSnapshot.Invoke(null,args)||(string)args[1]!=oldEn||(string)args[2]!=oldRu)return false;}
  parameter=parts.Length==2?parts[1]:"?";return true;}}
[BepInPlugin(Guid,"LandeRen RoleplayNPCs Adapter TEST","0.0.3")]
[BepInDependency("landeren.translationloader","0.6.0")]
[BepInDependency("com.roleplaynpcs.valheim","0.9.32")]
public sealed class Plugin:BaseUnityPlugin{
 public const string Guid="landeren.roleplaynpcs.adapter";Adapter adapter;
 void Awake(){
  try{Assembly roleplay=Chainloader.PluginInfos["com.roleplaynpcs.valheim"].Instance.GetType().Assembly;
   adapter=new Adapter(roleplay);LandeRenPlugin.Adapters.Register(adapter);Logger.LogInfo("RoleplayNPCsAdapter 0.0.3: registered; waiting for Loader package dispatch.");}
  catch(Exception ex){Logger.LogError("RoleplayNPCsAdapter disabled: "+ex.Message);}
 }
 void OnDestroy(){ adapter?.Stop(); }
}
public sealed class Adapter:ITranslationAdapter{
 public const string AdapterId="valheim.roleplaynpcs";
 readonly Assembly assembly;Harmony harmony;
 public string Id{get{return AdapterId;}}public Adapter(Assembly assembly){this.assembly=assembly;}
 public void Load(Package package,Action<string> info,Action<string> warning){
  if(harmony!=null)throw new InvalidOperationException("Only one RoleplayNPCs test package is supported.");
  if(package.SchemaVersion!=1||package.Game!="valheim"||package.Adapter!=Id||package.Language!="Hungarian")throw new InvalidDataException("Expected schema 1, valheim, valheim.roleplaynpcs, Hungarian.");
  RequireHash(typeof(LandeRenPlugin).Assembly.Location,"586771DECBAD1CA1A4E1282483A05CDEDBA1DF7A0E4FD48FFAF4B944654AA9C9");
  RequireHash(typeof(ITranslationAdapter).Assembly.Location,"C483573FA7751A2FE6FAEB795F21ACF5B7A4E39B9C53A344DD38968157E545DA");
  Dictionary<string,string> values=Packages.ReadTranslations(package.FilePath);TranslationBridge loaded=new TranslationBridge(assembly,values);
  info("RoleplayNPCsAdapter catalog: "+loaded.Index.MappedRows+" mapped rows; "+loaded.Index.SkippedRows+" skipped rows.");
  info("RoleplayNPCsAdapter 0.0.3: translation contract verified for RoleplayNPCs "+assembly.GetName().Version+"; full-mod hash is not required.");
  MethodInfo target=TranslationBridge.Method(assembly,"RoleplayNPCs.NpcDialogue","Localize",typeof(string));
  if(target.ReturnType!=typeof(string))throw new MissingMethodException("Unexpected Localize return type.");
  Harmony patcher=new Harmony(Plugin.Guid);
  try{bridge=loaded;warn=warning;faulted=false;HarmonyMethod post=new HarmonyMethod(typeof(Adapter).GetMethod(nameof(Postfix),BindingFlags.NonPublic|BindingFlags.Static));
   patcher.Patch(target,postfix:post);RoleplayUiPatches.Install(patcher,assembly,loaded,warning);harmony=patcher;info("RoleplayNPCsAdapter 0.0.3: ACTIVE via Loader; "+values.Count+" Hungarian entries; Localize postfix installed.");}
  catch{UnpatchOwned(patcher);bridge=null;RoleplayUiPatches.Clear();throw;}
 }
 public void Stop(){UnpatchOwned(harmony);RoleplayUiPatches.Clear();harmony=null;bridge=null;}
 static void UnpatchOwned(Harmony patcher){if(patcher==null)return;foreach(MethodBase method in patcher.GetPatchedMethods().ToArray()){try{patcher.Unpatch(method,HarmonyPatchType.All,Plugin.Guid);}catch(Exception ex){warn?.Invoke("RoleplayNPCsAdapter unpatch failed: "+method.Name+": "+ex.GetType().Name);}}}
 static TranslationBridge bridge;static Action<string> warn;static bool faulted;
 static void Postfix(string __0,ref string __result){if(bridge==null||faulted)return;try{
  string language=Localization.instance==null?null:Localization.instance.GetSelectedLanguage();__result=bridge.Translate(__0,language,__result);
 }catch(Exception ex){faulted=true;warn?.Invoke("RoleplayNPCsAdapter translation disabled for this session; original text retained: "+ex.Message);}}
 public static void RequireHash(string path,string expected){using(FileStream stream=File.OpenRead(path))using(SHA256 sha=SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","")!=expected)throw new InvalidOperationException("Unsupported DLL hash: "+Path.GetFileName(path));}}
public sealed class TranslationBridge{
 readonly Dictionary<string,string> translations;readonly MethodInfo unpack,snapshot,resolve;public readonly CatalogTranslationIndex Index;readonly EventTranslation events;
 public TranslationBridge(Assembly roleplay,Dictionary<string,string> translations){Compatibility.Verify(roleplay);this.translations=new Dictionary<string,string>(translations,StringComparer.Ordinal);
  foreach(KeyValuePair<string,string> pair in translations){if(string.IsNullOrWhiteSpace(pair.Key)||pair.Key.Length>512||string.IsNullOrWhiteSpace(pair.Value)||pair.Value.Length>512||pair.Value.Contains("<")||pair.Value.Contains(">"))throw new InvalidDataException("Invalid translation value: "+pair.Key);if(Tokens(pair.Key)!=Tokens(pair.Value))throw new InvalidDataException("Placeholder mismatch: "+pair.Key);}
  Index=new CatalogTranslationIndex(roleplay,this.translations);
  events=new EventTranslation(roleplay,Index);
  unpack=Method(roleplay,"RoleplayNPCs.NpcSpeechGrammar","Unpack",typeof(string).MakeByRefType(),typeof(int).MakeByRefType(),typeof(int).MakeByRefType());
  snapshot=Method(roleplay,"RoleplayNPCs.NpcDialogueCatalog","ReadSnapshot",typeof(string),typeof(string).MakeByRefType(),typeof(string).MakeByRefType(),typeof(string).MakeByRefType());
  resolve=Method(roleplay,"RoleplayNPCs.NpcSpeechGrammar","Resolve",typeof(string),typeof(int),typeof(int));}
 public static string Tokens(string text){List<string> t=new List<string>();foreach(Match m in Regex.Matches(text,"\\{[^{}]*\\}")){if(m.Value=="{name}")t.Add("name");else if(Regex.IsMatch(m.Value,"^\\{(speaker|listener):[^{}|]*\\|[^{}|]*\\|[^{}|]*\\}$"))t.Add(m.Value.StartsWith("{speaker:")?"speaker":"listener");else throw new InvalidDataException("Unknown placeholder: "+m.Value);}
  if(Regex.Replace(text,"\\{[^{}]*\\}","").IndexOfAny(new[]{'{','}'})>=0)throw new InvalidDataException("Unbalanced placeholder braces.");t.Sort(StringComparer.Ordinal);return string.Join(",",t);}
 public static MethodInfo Method(Assembly assembly,string type,string name,params Type[] args){return assembly.GetType(type,true).GetMethod(name,BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Static,null,args,null)??throw new MissingMethodException(type,name);}
 public string Translate(string input,string language,string original){if(language!="Hungarian"||input==null)return original;
  object[] unpacked={input,-1,-1};unpack.Invoke(null,unpacked);string body=(string)unpacked[0];object[] snap={body,null,null,null};bool snapshotLike=(bool)snapshot.Invoke(null,snap);string value;string nameOverride=null;
  if(snapshotLike){if(!Index.Snapshot((string)snap[1],(string)snap[2],out value))return original;nameOverride=(string)snap[3];}
  else if(body.StartsWith("@rpnpc|",StringComparison.Ordinal)){if(!events.Try(body,out value,out nameOverride))return original;}
  else if(!translations.TryGetValue(body,out value))return original;
  value=(string)resolve.Invoke(null,new object[]{value,unpacked[1],unpacked[2]});
  if(nameOverride!=null){string safe=nameOverride.Replace("|","").Replace("<","").Replace(">","").Replace("\n"," ").Replace("\r"," ");if(safe.Length>40)safe=safe.Substring(0,40);value=value.Replace("{name}",safe);}
  if(value.Length>512)return original;return value;}}}
