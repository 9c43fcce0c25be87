// The launcher UI's part and no more: calls GameLauncherService's UpdateManager through edge-js in the
// order the UI does, and prints each result and each state/progress object the library sends to jsFunction.
// Usage: node launcher.js <gamePath> <exePath> <GameLauncherService.dll>
const edge = require('edge-js');

const [gamePath, exePath, assemblyFile] = process.argv.slice(2);
const typeName = 'Chaos.GameLauncherService.UpdateManager';

function jsFunction(info, callback) {
  console.log('  jsFunction: ' + JSON.stringify(info));
  callback(null, null);
}

function call(methodName, fields) {
  const func = edge.func({ assemblyFile, typeName, methodName });
  const data = Object.assign({ gameName: 'example', gamePath, exePath }, fields);
  return new Promise((resolve, reject) => func(data, (error, result) => (error ? reject(error) : resolve(result))));
}

const steps = [
  ['Init', { jsFunction }],
  ['Is64BitOperatingSystem'],
  ['IsMemoryCapacityEnough'],
  ['IsVideoDriverStateObsolete'],
  ['CheckUpdate', { force: false }],
  ['SetDownloadSpeedLimit', { speedLimit: 1024 * 1024 }], // the user's limit: 1 MB/s, so progress ticks show
  ['Update', { force: false }],
  ['GetVersion'],
  ['IsGameExists'],
  ['StartGameGuard'],
  ['StartGame', { language: 'cn', token: 'example-token' }],
  ['AfterStartGame'],
  ['CloseLauncher'],
];

(async () => {
  for (const [method, fields] of steps) {
    const result = await call(method, fields);
    console.log(method + ' -> ' + JSON.stringify(result));
  }
})().then(() => process.exit(0), (error) => {
  console.error(error);
  process.exit(1);
});
