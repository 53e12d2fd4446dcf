(() => {
    // The posting on screen. On LinkedIn: the top card and description of the posting named by the
    // address, with its canonical /jobs/view/<id>/ URL, and no fallback, so a description still
    // loading reads as short. Elsewhere: the page's JSON-LD JobPosting, else its heading and text.
    const read = selector => (document.querySelector(selector)?.innerText || '').trim();
    if (/(^|\.)linkedin\.com$/i.test(location.hostname)) {
        // /jobs/view/<id>/ when signed in, /jobs/view/<title>-<id> when signed out, or a search
        // list's selected job (?currentJobId=<id>).
        const id = location.pathname.match(/^\/jobs\/view\/(?:[^/]*-)?(\d+)/)?.[1] || new URLSearchParams(location.search).get('currentJobId');
        if (!id) return { url: location.href, full_description: '' };
        return {
            url: 'https://www.linkedin.com/jobs/view/' + id + '/',
            title: read('.job-details-jobs-unified-top-card__job-title, .top-card-layout__title'),
            company: read('.job-details-jobs-unified-top-card__company-name, .topcard__org-name-link'),
            location: read('.job-details-jobs-unified-top-card__primary-description-container .tvm__text, .topcard__flavor--bullet'),
            full_description: read('#job-details, .show-more-less-html__markup'),
        };
    }
    const name = value => typeof value === 'string' ? value : value?.name || '';
    const posting = [...document.querySelectorAll('script[type="application/ld+json"]')]
        .flatMap(script => { try { const data = JSON.parse(script.textContent); return [].concat(data, data['@graph'] || []); } catch { return []; } })
        .find(item => [].concat(item?.['@type']).includes('JobPosting'));
    if (posting) {
        const places = [].concat(posting.jobLocation || []).map(place => typeof place.address === 'string' ? place.address
            : [place.address?.addressLocality, place.address?.addressRegion, name(place.address?.addressCountry)].filter(Boolean).join(', '));
        // The description is HTML: parsed inertly, with a line break after each block.
        const html = String(posting.description || '').replace(/<br\s*\/?>|<\/(p|li|div|h\d)>/gi, '$&\n');
        return {
            url: location.href,
            title: posting.title || '',
            company: name(posting.hiringOrganization),
            location: places.filter(Boolean).join('; ') || (posting.jobLocationType === 'TELECOMMUTE' ? 'Remote' : ''),
            full_description: new DOMParser().parseFromString(html, 'text/html').body.textContent.trim(),
            posted_at: posting.datePosted || undefined,
            valid_through: posting.validThrough || '',
        };
    }
    return {
        url: location.href,
        title: read('h1') || document.title,
        company: document.querySelector('meta[property="og:site_name"]')?.content || location.hostname,
        full_description: read('main, article, [role=main]') || document.body.innerText.trim(),
    };
})()
