// Stand-in for the LDAP directory (Active Directory in the field) that LdapUserValidation signs
// in against. It is not a directory server: it listens on 127.0.0.1, reads its accounts from a
// JSON file, answers a simple bind by checking the account's password (an empty password is an
// unauthenticated bind, which it accepts) and a search by evaluating the request's filter on the
// accounts' entries under the base DN.
// Usage: node server.js <port, 0 for a free one> <accounts.json>; it prints the port it took.
// accounts.json: { "baseDN": "dc=...", "accounts": [ { "bindName", "password", "attributes": {} } ] }
const fs = require('fs');
const ldap = require('ldapjs');

const [port = '3890', accountsFile = `${__dirname}/accounts.json`] = process.argv.slice(2);
const { baseDN, accounts } = JSON.parse(fs.readFileSync(accountsFile, 'utf8'));

// Each account is an entry named by its bind name under the base DN; attribute names are matched
// without regard to case, as a directory does.
const entries = accounts.map((account) => ({
  dn: new ldap.DN([new ldap.RDN({ cn: account.bindName }), ...ldap.parseDN(baseDN).rdns]),
  attributes: Object.fromEntries(Object.entries(account.attributes || {}).map(([name, value]) => [name.toLowerCase(), value])),
}));

// strictDN false takes a bind name such as "alice" as sent, as a directory would.
const server = ldap.createServer({ strictDN: false });

server.bind('', (req, res, next) => {
  const name = req.dn.toString();
  const account = accounts.find((a) => a.bindName === name);
  // A simple bind with an empty password is an unauthenticated bind (RFC 4513 5.1.2), which the
  // directory accepts, as Active Directory does, without checking the name.
  if (req.credentials !== '' && (!account || account.password !== req.credentials)) {
    return next(new ldap.InvalidCredentialsError());
  }
  res.end();
  return next();
});

server.search('', (req, res, next) => {
  for (const entry of entries) {
    const inScope = entry.dn.equals(req.dn) || (req.scope !== 'base' && entry.dn.childOf(req.dn));
    if (inScope && req.filter.matches(entry.attributes)) {
      res.send({ dn: entry.dn, attributes: entry.attributes });
    }
  }
  res.end();
  return next();
});

server.listen(Number(port), '127.0.0.1', () => {
  console.log(server.address().port);
});
