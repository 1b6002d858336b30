/*
 * Keeps an ordered pile of cards with the top at index 0: addCard inserts there, and removeTopCard
 * takes from there.
 */
using UnityEngine;
using System.Collections.Generic;

public class CardStack {

  private List<Card> m_cards = new List<Card>();

  public CardStack() {
    m_cards = new List<Card>();
  }

  public bool isEmpty() {
    return m_cards.Count == 0;
  }

  public int size() {
    return m_cards.Count;
  }

  public Card getTopCard() {
    return m_cards.Count > 0 ? m_cards[0] : null;
  }

  public Card getUnderCard() {
    if (m_cards.Count < 2) return null;
    return m_cards[1];
  }

  /// <summary>
  /// On an empty stack List.RemoveAt throws ArgumentOutOfRangeException, so callers check isEmpty
  /// first.
  /// </summary>
  public Card removeTopCard() {
    Card card = m_cards[0];
    m_cards.RemoveAt(0);
    return card;
  }

  public void removeCard(Card card) {
    m_cards.Remove(card);
  }

  public void addCard(Card card) {
    m_cards.Insert(0, card);
  }

  public bool contains(Card card) {
    return m_cards.Contains(card);
  }

  public List<Card> getCards() {
    // Returns the live list, so changes to it change the stack.
    return m_cards;
  }
}
