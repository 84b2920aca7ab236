/*
 * Builds the script text and limits for running one discovery export inside a browser-automation
 * script engine. RestrictedApi rebuilds the global host object g as a frozen surface of listed
 * browser methods, a bounded wait and a silent log. It then removes __talletixHostApi and pins g
 * and __talletixDrainHostPromises as non-writable globals. Invocation writes a module whose main
 * imports the target module and calls the named export with the work input. It checks the result's
 * shape and streams each record, then the header, through host hooks it first copies off
 * globalThis and deletes.
 */
using System.Text;
using System.Text.Json;
using Talletix.Scripting;
using Talletix.Semantics.Execution;
namespace Talletix.Enterprise.Node;
/// <summary>
/// Defaults are 1800 seconds, 256 MiB heap, 64 MiB array buffers and four tabs; 8_388_608 response
/// bytes is 8 × 1024 × 1024, that is 8 MiB.
/// </summary>
internal sealed record NodeEnterpriseDiscoveryRuntime(int MaximumSeconds = 1800,int MaximumHeapMiB=256,
    int MaximumArrayBufferMiB=64,int MaximumResponseBytes=8_388_608,int MaximumTabs=4);
internal sealed partial class NodeEnterpriseDiscoveryExecutor
{
    IBrowserTabManager _browserTabs;IBrowserAutomationService _browser;
    NodeEnterpriseDiscoveryRuntime _runtime;
    /// <summary>
    /// Each forwarder looks up original[name][method] at call time, and newBrowserTab forwards only
    /// options.name. wait rejects non-integers, negatives and anything over 60000 ms. If
    /// __talletixHostApi survives its delete, setup throws 'discovery-host-surface'.
    /// </summary>
    const string RestrictedApi="(()=>{\r\n  const original=g, surface=Object.create(null);\r\n  const methods={\r\n    nav:['navigateToUrl','blockRedirects','allowRedirects'],\r\n    page:['getUrl','getDom','getPageSource','getPageElements','executeJS'],\r\n    dom:['click','enterText','selectOption','extractContent','waitForElement','waitForDomStable',\r\n      'waitForReady','waitForShadowReady','scrollTo','pressKey','countElements','getElementXPaths','getElements'],\r\n    tabs:['closeBrowserTab','getBrowserTabs','setActiveBrowserTab','getActiveBrowserTab','setBrowserTabName',\r\n      'getBrowserTabInfo','closeTab','closeAllTabs','closeOtherTabs','getTabs'],\r\n    viewport:['setViewport','getViewport','getViewportPresets']\r\n  };\r\n  for(const [name,list] of Object.entries(methods)) {\r\n    const ns=Object.create(null);\r\n    for(const method of list) ns[method]=(...args)=>original[name][method](...args);\r\n    if(name==='tabs') ns.newBrowserTab=(options)=>original.tabs.newBrowserTab({name:options?.name});\r\n    surface[name]=Object.freeze(ns);\r\n  }\r\n  surface.wait=ms=>{if(!Number.isInteger(ms)||ms<0||ms>60000) throw new Error('discovery-wait-budget'); return original.wait(ms);};\r\n  surface.log=()=>{};\r\n  delete globalThis.__talletixHostApi;\r\n  if(typeof globalThis.__talletixHostApi!=='undefined') throw new Error('discovery-host-surface');\r\n  Object.defineProperty(globalThis,'__talletixDrainHostPromises',{\r\n    value:globalThis.__talletixDrainHostPromises,writable:false,configurable:false});\r\n  Object.defineProperty(globalThis,'g',{value:Object.freeze(surface),writable:false,configurable:false});\r\n})();";
    public NodeEnterpriseDiscoveryExecutor(IBrowserTabManager browserTabs,IBrowserAutomationService browser,
        NodeEnterpriseDiscoveryRuntime runtime)
    {
        _browserTabs=browserTabs;_browser=browser;_runtime=runtime;
    }
    /// <summary>
    /// The cheap character-length test runs first, but UTF-8 can need more bytes than characters,
    /// so the byte count is checked too. With maximum 4, "éé" passes (2 chars, 4 bytes) and "ééé"
    /// fails (6 bytes).
    /// </summary>
    static byte[] BoundedJson(string value,int maximum)
    {
        if(value.Length>maximum||Encoding.UTF8.GetByteCount(value)>maximum)throw Invalid();
        return Encoding.UTF8.GetBytes(value);
    }
    /// <summary>
    /// module, export and ExtractorId are JSON-serialized so they land as JavaScript string
    /// literals, while SourceInput's raw JSON is inlined as an object literal.
    /// </summary>
    static string Invocation(string module,string export,EnterpriseDiscoveryWorkBinding work)
    {
        // The result needs exactly one own key among items, jobs and results, holding an array;
        // every other key goes into the header, e.g. {jobs:[a,b],page:2} gives begin, append a,
        // append b, finish('{"page":2}'). count is taken first and rechecked so a resized array
        // fails. Header and records are each capped at 65536 characters. Any error calls abort and
        // rethrows; finally awaits the stopped promise's settlement.
        return $"export async function main() {{\r\n  const begin=globalThis.__discoveryBegin, append=globalThis.__discoveryRecord, finish=globalThis.__discoveryHeader;\r\n  const waitStop=globalThis.__discoveryStop, settleStop=globalThis.__discoverySettleStop;\r\n  const abort=globalThis.__discoveryAbort;\r\n  delete globalThis.__discoveryBegin; delete globalThis.__discoveryRecord; delete globalThis.__discoveryHeader;\r\n  delete globalThis.__discoveryStop; delete globalThis.__discoverySettleStop;\r\n  delete globalThis.__discoveryAbort;\r\n  const stringify=JSON.stringify, keys=Object.keys, isArray=Array.isArray, own=Object.hasOwn;\r\n  const race=Promise.race.bind(Promise), settled=Promise.allSettled.bind(Promise);\r\n  const stopped=waitStop().then(()=>{{throw new Error('discovery-invocation-stopped');}});\r\n  try {{\r\n  const imported=await race([import({JsonSerializer.Serialize(module)}),stopped]);\r\n  const invoke=imported[{JsonSerializer.Serialize(export)}];\r\n  if(typeof invoke!=='function') throw new Error('discovery-export-unavailable');\r\n  const result=await race([invoke({{ input: {work.SourceInput.GetRawText()}, extractorId: {JsonSerializer.Serialize(work.ExtractorId)} }},\r\n    {{mode:'production',requireTraversalComplete:true,screenshotOnFailure:false,screenshotOnSuccess:false}}),stopped]);\r\n  if(!result || typeof result!=='object' || isArray(result)) throw new Error('discovery-result-shape');\r\n  const fields=['items','jobs','results'].filter(name=>own(result,name));\r\n  if(fields.length!==1 || !isArray(result[fields[0]])) throw new Error('discovery-result-shape');\r\n  const records=result[fields[0]], count=records.length, header=Object.create(null);\r\n  for(const key of keys(result)) if(key!==fields[0]) header[key]=result[key];\r\n  const originalHeader=stringify(header);\r\n  if(typeof originalHeader!=='string' || originalHeader.length>65536) throw new Error('discovery-result-header');\r\n  await begin();\r\n  for(let ordinal=0; ordinal<count; ordinal++) {{\r\n    const record=records[ordinal];\r\n    if(!record || typeof record!=='object' || isArray(record)) throw new Error('discovery-result-record');\r\n    const json=stringify(record);\r\n    if(typeof json!=='string' || json.length>65536) throw new Error('discovery-result-record');\r\n    await append(json);\r\n  }}\r\n  if(records.length!==count) throw new Error('discovery-result-changed');\r\n  finish(originalHeader);\r\n  }} catch(error) {{ abort(); throw error; }}\r\n  finally {{ settleStop(); await settled([stopped]); }}\r\n}}";
    }
    static InvalidDataException Invalid()=>
        new("The exact browser discovery invocation is unavailable or invalid.");
    /// <summary>
    /// Fails every request with the same Invalid exception instead of sending it.
    /// </summary>
    sealed class DeniedHttp:HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token)=>
            Task.FromException<HttpResponseMessage>(Invalid());
    }
}
