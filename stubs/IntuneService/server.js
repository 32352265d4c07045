// Stand-in for Azure AD sign-in and the Intune part of Microsoft Graph, for tests and the example;
// not the real services. One HTTPS process answers both https://login.microsoftonline.com and
// https://graph.microsoft.com (both names point at 127.0.0.1, see stubs/setup.sh). State is in memory.
// Uploaded content goes to Azurite (Azure Blob storage emulator) through SAS URLs made here.
'use strict';
const fs = require('fs');
const path = require('path');
const https = require('https');
const crypto = require('crypto');
const { StorageSharedKeyCredential, BlobServiceClient, BlobSASPermissions,
  generateBlobSASQueryParameters } = require('@azure/storage-blob');

const settings = JSON.parse(fs.readFileSync(
  process.env.INTUNE_STANDIN_SETTINGS || path.join(__dirname, 'settings.json'), 'utf8'));
const LOGIN = 'https://login.microsoftonline.com';
const GRAPH = 'https://graph.microsoft.com/v1.0/deviceAppManagement';

// Azurite's well-known development account.
const ACCOUNT = 'devstoreaccount1';
const ACCOUNT_KEY = 'Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==';
const credential = new StorageSharedKeyCredential(ACCOUNT, ACCOUNT_KEY);
const container = new BlobServiceClient(settings.blobEndpoint, credential).getContainerClient(settings.container);

const tokens = new Map();  // access token -> expiry (ms)
const apps = new Map();    // app id -> { body, categories: [ids], assignments: [], versions: [{ id, files: Map }] }
const categories = settings.categories.map(displayName => ({ id: crypto.randomUUID(), displayName }));

class HttpError extends Error {
  constructor(status, code, message) { super(message); this.status = status; this.code = code; }
}
const notFound = what => new HttpError(404, 'ResourceNotFound', `Resource not found: ${what}`);

function send(res, status, body) {
  if (body === undefined) { res.writeHead(status, { 'Content-Length': 0 }); return res.end(); }
  const text = JSON.stringify(body);
  res.writeHead(status, { 'Content-Type': 'application/json', 'Content-Length': Buffer.byteLength(text) });
  res.end(text);
}

// JSON bodies arrive as application/json or text/plain; some use single quotes ({'@odata.id': '...'}).
function parseJson(raw) {
  if (!raw.trim()) return {};
  try { return JSON.parse(raw); } catch (e) { /* try the lenient form below */ }
  try { return JSON.parse(raw.replace(/'/g, '"')); } catch (e) {
    throw new HttpError(400, 'BadRequest', 'The request body is not valid JSON.');
  }
}

// ---------- Sign-in ----------
function handleLogin(req, res, url, raw) {
  const p = url.pathname;
  let m;
  if (req.method === 'GET' && p === '/common/discovery/instance') {
    let tenant = 'common';
    try {
      const auth = url.searchParams.get('authorization_endpoint');
      if (auth) tenant = new URL(auth).pathname.split('/')[1] || 'common';
    } catch (e) { /* keep common */ }
    return send(res, 200, {
      tenant_discovery_endpoint: `${LOGIN}/${tenant}/v2.0/.well-known/openid-configuration`,
      'api-version': '1.1',
      metadata: [{ preferred_network: 'login.microsoftonline.com', preferred_cache: 'login.windows.net',
        aliases: ['login.microsoftonline.com', 'login.windows.net'] }],
    });
  }
  if (req.method === 'POST' && (m = /^\/([^/]+)\/oauth2\/v2\.0\/token$/.exec(p))) {
    const form = new URLSearchParams(raw);
    const tenant = decodeURIComponent(m[1]), clientId = form.get('client_id') || '';
    const refuse = (status, error, code, text) => send(res, status, {
      error, error_description: `AADSTS${code}: ${text}\r\nTrace ID: ${crypto.randomUUID()}\r\n` +
        `Correlation ID: ${crypto.randomUUID()}\r\nTimestamp: ${new Date().toISOString()}`,
      error_codes: [code], timestamp: new Date().toISOString() });
    if (tenant !== settings.tenantId)
      return refuse(400, 'invalid_request', 90002, `Tenant '${tenant}' not found. Check to make sure you have ` +
        'the correct tenant ID and are signing into the correct cloud.');
    if (!Object.prototype.hasOwnProperty.call(settings.clients, clientId))
      return refuse(400, 'unauthorized_client', 700016, `Application with identifier '${clientId}' was not ` +
        `found in the directory '${tenant}'.`);
    if (form.get('client_secret') !== settings.clients[clientId])
      return refuse(401, 'invalid_client', 7000215, 'Invalid client secret provided. Ensure the secret being ' +
        'sent in the request is the client secret value, not the client secret ID, for a secret added to app ' +
        `'${clientId}'.`);
    const token = crypto.randomBytes(32).toString('hex');
    const lifetime = settings.tokenLifetimeSeconds;
    tokens.set(token, Date.now() + lifetime * 1000);
    return send(res, 200, { token_type: 'Bearer', expires_in: lifetime, ext_expires_in: lifetime, access_token: token });
  }
  return send(res, 404, { error: 'not_found', error_description: `No sign-in endpoint at ${p}.` });
}

// ---------- Blob storage (Azurite) ----------
async function sasUrl(blobName) {
  await container.createIfNotExists();  // each time: Azurite keeps nothing across restarts
  const sas = generateBlobSASQueryParameters({
    containerName: settings.container, blobName, permissions: BlobSASPermissions.parse('rcw'),
    startsOn: new Date(Date.now() - 5 * 60 * 1000), expiresOn: new Date(Date.now() + 60 * 60 * 1000),
  }, credential);
  return { uri: `${container.getBlobClient(blobName).url}?${sas}`, expires: new Date(Date.now() + 3600e3).toISOString() };
}

// Checks the uploaded .intunewin content against the encryption info; returns null when it is right,
// else the reason.
async function checkContent(file, info) {
  let data;
  try { data = await container.getBlobClient(file.id).downloadToBuffer(); } catch (e) { return 'no blob uploaded'; }
  const b64 = k => Buffer.from(String(info[k] || ''), 'base64');
  const mac = b64('mac'), iv = b64('initializationVector');
  if (data.length !== Number(file.sizeEncrypted)) return `blob has ${data.length} bytes, sizeEncrypted ${file.sizeEncrypted}`;
  if (data.length < 48) return 'blob too short';
  if (!data.subarray(0, 32).equals(mac)) return 'first 32 bytes are not the mac';
  if (!crypto.createHmac('sha256', b64('macKey')).update(data.subarray(32)).digest().equals(mac)) return 'HMAC mismatch';
  if (!data.subarray(32, 48).equals(iv)) return 'bytes 32..48 are not the IV';
  let plain;
  try {
    const d = crypto.createDecipheriv('aes-256-cbc', b64('encryptionKey'), iv);
    plain = Buffer.concat([d.update(data.subarray(48)), d.final()]);
  } catch (e) { return `decryption failed: ${e.message}`; }
  if (!crypto.createHash('sha256').update(plain).digest().equals(b64('fileDigest'))) return 'fileDigest mismatch';
  return null;
}

// ---------- Graph ----------
function checkToken(req) {
  const m = /^bearer\s+(\S+)$/i.exec(req.headers.authorization || '');
  const expiry = m && tokens.get(m[1]);
  if (!expiry || expiry < Date.now())
    throw new HttpError(401, 'InvalidAuthenticationToken', m ? 'Access token has expired or is not valid.' : 'Access token is empty.');
}

function appView(app) {
  return Object.assign({}, app.body, {
    categories: app.categories.map(id => categories.find(c => c.id === id)),
    assignments: app.assignments,
    contentVersions: app.versions.map(v => ({ id: v.id })),
  });
}

const fileView = f => ({ id: f.id, name: f.name, size: f.size, sizeEncrypted: f.sizeEncrypted, manifest: f.manifest,
  isDependency: f.isDependency, uploadState: f.uploadState, azureStorageUri: f.azureStorageUri,
  azureStorageUriExpirationDateTime: f.azureStorageUriExpirationDateTime, isCommitted: f.isCommitted });

async function handleGraph(req, res, url, raw) {
  checkToken(req);
  const p = decodeURIComponent(url.pathname).replace(/^\/v1\.0\/deviceAppManagement/, '').replace(/\/$/, '');
  const route = `${req.method} ${p}`;
  const body = () => parseJson(raw);
  let m;
  if (route === 'GET /mobileAppCategories') {
    const skip = Math.max(0, parseInt(url.searchParams.get('$skip'), 10) || 0), size = settings.pageSize;
    const page = { value: categories.slice(skip, skip + size) };
    if (skip + size < categories.length) page['@odata.nextLink'] = `${GRAPH}/mobileAppCategories?$skip=${skip + size}`;
    return send(res, 200, page);
  }
  if (route === 'POST /mobileAppCategories') {
    const b = body();
    if (!b.displayName) throw new HttpError(400, 'BadRequest', 'displayName is required.');
    const cat = { id: crypto.randomUUID(), displayName: b.displayName };
    categories.push(cat);
    return send(res, 201, cat);
  }
  if (route === 'GET /mobileApps') return send(res, 200, { value: [...apps.values()].map(appView) });
  if (route === 'POST /mobileApps') {
    const app = { body: Object.assign(body(), { id: crypto.randomUUID() }), categories: [], assignments: [], versions: [] };
    apps.set(app.body.id, app);
    return send(res, 201, app.body);
  }
  if (!(m = /^\/mobileApps\/([^/]+)(\/.*)?$/.exec(p))) throw new HttpError(404, 'BadRequest', `Resource not found for the segment '${p}'.`);
  const app = apps.get(m[1]);
  if (!app) throw notFound(`mobileApp '${m[1]}'`);
  const rest = `${req.method} ${m[2] || ''}`;
  if (rest === 'GET ') return send(res, 200, appView(app));
  if (rest === 'PATCH ') { Object.assign(app.body, body(), { id: app.body.id }); return send(res, 204); }
  if (rest === 'DELETE ') { apps.delete(m[1]); return send(res, 204); }
  if (rest === 'POST /categories/$ref') {
    const ref = String(body()['@odata.id'] || ''), catId = ref.split('/').pop();
    if (!categories.some(c => c.id === catId)) throw notFound(`mobileAppCategory '${catId}'`);
    if (!app.categories.includes(catId)) app.categories.push(catId);
    return send(res, 204);
  }
  if (rest === 'POST /assignments') {
    const a = Object.assign({ id: crypto.randomUUID() }, body());
    if (/groupAssignmentTarget$/i.test((a.target || {})['@odata.type']) && !a.target.groupId)
      throw new HttpError(400, 'BadRequest', 'A group assignment target needs a groupId.');
    app.assignments.push(a);
    return send(res, 201, a);
  }
  if (rest === 'POST /assign') {
    const list = body().mobileAppAssignments;
    if (!Array.isArray(list)) throw new HttpError(400, 'BadRequest', 'mobileAppAssignments must be an array.');
    app.assignments = list.map(a => Object.assign({ id: crypto.randomUUID() }, a));
    return send(res, 200);
  }
  if (!(m = /^(POST|GET) \/microsoft\.graph\.\w+\/contentVersions(?:\/([^/]+)(\/.*)?)?$/.exec(rest)))
    throw new HttpError(404, 'BadRequest', `Resource not found for the segment '${p}'.`);
  if (!m[2] && m[1] === 'POST') {
    const version = { id: String(app.versions.length + 1), files: new Map() };
    app.versions.push(version);
    return send(res, 201, { id: version.id });
  }
  const version = app.versions.find(v => v.id === m[2]);
  if (!version) throw notFound(`contentVersion '${m[2]}'`);
  const sub = `${m[1]} ${m[3] || ''}`;
  if (sub === 'POST /files') {
    const b = body(), id = crypto.randomUUID(), sas = await sasUrl(id);
    const file = { id, name: b.name, size: b.size, sizeEncrypted: b.sizeEncrypted, manifest: b.manifest,
      isDependency: !!b.isDependency, uploadState: 'azureStorageUriRequestSuccess', azureStorageUri: sas.uri,
      azureStorageUriExpirationDateTime: sas.expires, isCommitted: false };
    version.files.set(id, file);
    return send(res, 201, fileView(file));
  }
  if (!(m = /^(POST|GET) \/files\/([^/]+)(\/\w+)?$/.exec(sub))) throw new HttpError(404, 'BadRequest', `Resource not found for the segment '${p}'.`);
  const file = version.files.get(m[2]);
  if (!file) throw notFound(`file '${m[2]}'`);
  const action = `${m[1]} ${m[3] || ''}`;
  if (action === 'GET ') return send(res, 200, fileView(file));
  if (action === 'POST /renewUpload') {
    const sas = await sasUrl(file.id);
    Object.assign(file, { azureStorageUri: sas.uri, azureStorageUriExpirationDateTime: sas.expires,
      uploadState: 'azureStorageUriRenewalSuccess' });
    return send(res, 204);
  }
  if (action === 'POST /commit') {
    const info = body().fileEncryptionInfo;
    if (!info || typeof info !== 'object') throw new HttpError(400, 'BadRequest', 'fileEncryptionInfo is required.');
    const problem = await checkContent(file, info);
    if (problem) console.log(`commit of file ${file.id} failed: ${problem}`);
    file.uploadState = problem ? 'commitFileFailed' : 'commitFileSuccess';
    file.isCommitted = !problem;
    return send(res, 204);
  }
  throw new HttpError(404, 'BadRequest', `Resource not found for the segment '${p}'.`);
}

// ---------- Server ----------
const server = https.createServer({
  key: fs.readFileSync(path.join(settings.certDir, 'server.key')),
  cert: fs.readFileSync(path.join(settings.certDir, 'server.crt')),
}, (req, res) => {
  const chunks = [];
  req.on('data', c => chunks.push(c));
  req.on('end', async () => {
    const url = new URL(req.url, 'https://localhost');
    res.on('finish', () => console.log(`${new Date().toISOString()} ${req.method} ${url.pathname}${url.search} ${res.statusCode}`));
    const raw = Buffer.concat(chunks).toString('utf8');
    try {
      if (url.pathname.startsWith('/v1.0/')) await handleGraph(req, res, url, raw);
      else handleLogin(req, res, url, raw);
    } catch (e) {
      if (!(e instanceof HttpError)) console.log(e.stack);
      const err = e instanceof HttpError ? e : new HttpError(500, 'InternalServerError', e.message);
      send(res, err.status, { error: { code: err.code, message: err.message,
        innerError: { date: new Date().toISOString(), 'request-id': crypto.randomUUID() } } });
    }
  });
});
server.listen(settings.port, settings.host, () =>
  console.log(`Intune stand-in listening on https://${settings.host}:${settings.port}`));
