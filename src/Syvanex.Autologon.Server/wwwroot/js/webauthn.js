// Passkeys (WebAuthn) for the console: register one on Profile, sign in with one on the MFA page.
// The server sends the options as JSON with binary fields in base64url and expects the
// credential back in the same form; requests go through csrfFetch (site.js).
(function () {
    function b64urlToBuffer(s) {
        s = s.replace(/-/g, '+').replace(/_/g, '/');
        while (s.length % 4) s += '=';
        var bin = atob(s), bytes = new Uint8Array(bin.length);
        for (var i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
        return bytes.buffer;
    }
    function bufferToB64url(buf) {
        var bytes = new Uint8Array(buf), bin = '';
        for (var i = 0; i < bytes.length; i++) bin += String.fromCharCode(bytes[i]);
        return btoa(bin).replace(/\+/g, '-').replace(/\//g, '_').replace(/=+$/, '');
    }
    // Null members are left out: the browser refuses null where it expects an enum value.
    function dropNulls(o) {
        Object.keys(o).forEach(function (k) {
            if (o[k] === null) delete o[k];
            else if (typeof o[k] === 'object' && !Array.isArray(o[k])) dropNulls(o[k]);
        });
        return o;
    }
    function descriptors(list) {
        return (list || []).map(function (c) { return dropNulls(Object.assign({}, c, { id: b64urlToBuffer(c.id) })); });
    }
    function check(resp) {
        if (resp.ok) return resp;
        return resp.text().then(function (t) { throw new Error(t || ('HTTP ' + resp.status)); });
    }
    function postJson(url, body) {
        return window.csrfFetch(url, {
            method: 'POST',
            headers: { 'Content-Type': 'application/json' },
            body: body === undefined ? undefined : JSON.stringify(body)
        }).then(check);
    }

    window.Passkeys = {
        /** Creates a passkey on this device and stores it for the signed-in user. */
        register: function (optionsUrl, registerUrl, extra) {
            return postJson(optionsUrl).then(function (r) { return r.json(); }).then(function (o) {
                o = dropNulls(o);
                o.challenge = b64urlToBuffer(o.challenge);
                o.user.id = b64urlToBuffer(o.user.id);
                o.excludeCredentials = descriptors(o.excludeCredentials);
                return navigator.credentials.create({ publicKey: o });
            }).then(function (cred) {
                var attestation = {
                    id: cred.id,
                    rawId: bufferToB64url(cred.rawId),
                    type: cred.type,
                    response: {
                        attestationObject: bufferToB64url(cred.response.attestationObject),
                        clientDataJSON: bufferToB64url(cred.response.clientDataJSON),
                        transports: cred.response.getTransports ? cred.response.getTransports() : []
                    },
                    clientExtensionResults: cred.getClientExtensionResults()
                };
                return postJson(registerUrl, { attestation: attestation, nickname: (extra || {}).nickname || null });
            }).then(function (r) { return r.json(); });
        },

        /** Signs in with one of the user's passkeys; resolves to the server's { redirect }. */
        authenticate: function (optionsUrl, completeUrl) {
            return postJson(optionsUrl).then(function (r) { return r.json(); }).then(function (o) {
                o = dropNulls(o);
                o.challenge = b64urlToBuffer(o.challenge);
                o.allowCredentials = descriptors(o.allowCredentials);
                return navigator.credentials.get({ publicKey: o });
            }).then(function (cred) {
                return postJson(completeUrl, {
                    id: cred.id,
                    rawId: bufferToB64url(cred.rawId),
                    type: cred.type,
                    response: {
                        authenticatorData: bufferToB64url(cred.response.authenticatorData),
                        clientDataJSON: bufferToB64url(cred.response.clientDataJSON),
                        signature: bufferToB64url(cred.response.signature),
                        userHandle: cred.response.userHandle ? bufferToB64url(cred.response.userHandle) : null
                    },
                    clientExtensionResults: cred.getClientExtensionResults()
                });
            }).then(function (r) { return r.json(); });
        }
    };
})();
