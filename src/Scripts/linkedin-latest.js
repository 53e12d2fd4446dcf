(() => {
    // The Easy Apply cards of a LinkedIn job search list, one row per card, keyed by the canonical
    // /jobs/view/<id>/ URL. The card shown in the details pane comes first, because the search
    // captures the first row's description from this page without navigating.
    const read = (card, selector) => (card.querySelector(selector)?.innerText || '').trim();
    const current = new URLSearchParams(location.search).get('currentJobId');
    const cards = new Set([...document.querySelectorAll('li a[href*="/jobs/view/"]')].map(link => link.closest('li')));
    const jobs = [];
    for (const card of cards) {
        const links = [...card.querySelectorAll('a[href*="/jobs/view/"]')];
        const id = links[0].href.match(/\/jobs\/view\/(?:[^/]*-)?(\d+)/)?.[1];
        if (!id || !/easy apply/i.test(card.innerText)) continue;
        const url = 'https://www.linkedin.com/jobs/view/' + id + '/';
        const job = {
            id: url,
            url,
            title: links.map(link => link.innerText.trim().split('\n')[0]).find(Boolean) || '',
            company: read(card, '.artdeco-entity-lockup__subtitle'),
            location: read(card, '.artdeco-entity-lockup__caption'),
            posted_at: card.querySelector('time[datetime]')?.getAttribute('datetime') || '',
        };
        if (id === current) jobs.unshift(job); else jobs.push(job);
    }
    return { jobs };
})()
